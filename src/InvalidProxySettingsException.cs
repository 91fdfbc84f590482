/*
 * An exception that carries a message about web proxy settings that cannot be used.
 */
using System;

namespace Taxation.Gateway.Agent
{
    public class InvalidProxySettingsException : Exception
    {
        public InvalidProxySettingsException(string message) : base(message)
        {
        }
    }
}

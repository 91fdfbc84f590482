/*
 * Thrown by AddDataSource when the pairing key is empty or already stored.
 */
using System;

namespace Taxation.Gateway.Agent.DataSources
{
    public class InvalidPairingKeyException : Exception
    {
        public InvalidPairingKeyException(string message) : base(message)
        {
        }
    }
}

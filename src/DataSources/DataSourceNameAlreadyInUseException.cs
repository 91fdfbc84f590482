/*
 * Thrown by DataSourceService when another data source already has the same name, compared
 * case-insensitively.
 */
using System;

namespace Taxation.Gateway.Agent.DataSources
{
    public class DataSourceNameAlreadyInUseException : Exception
    {
        public DataSourceNameAlreadyInUseException(string message) : base(message)
        {
        }
    }
}

/*
 * Thrown by DataSourceService.CallGateway when the gateway cannot be reached or answers with a
 * non-success status.
 */
using System;

namespace Taxation.Gateway.Agent.DataSources
{
    public class GatewayServerCommunicationException : Exception
    {
        public GatewayServerCommunicationException(string message) : base(message)
        {
        }
    }
}

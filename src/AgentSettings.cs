/*
 * Holds the settings bound from the Agent configuration section: the agent's id, the gateway URLs,
 * the buffering, compression and proxy choices, and the SQL connection timeout.
 */
using System;

namespace Taxation.Gateway.Agent
{
    /// <summary>
    /// The "Agent" configuration section, from appsettings.json and Configuration/agent.json.
    /// </summary>
    public class AgentSettings
    {
        public Guid Id { get; set; }
        public string GatewayNotificationUrl { get; set; }
        public string GatewayUrl { get; set; }
        public bool UseFileBuffer { get; set; }
        /// <summary>
        /// Defaults to an empty array, so a missing key gives no algorithms rather than null.
        /// </summary>
        public string[] CompressionAlgorithms { get; set; } = Array.Empty<string>();
        public string CompressionLevel { get; set; }
        public int SqlConnectionTimeoutSeconds { get; set; } = 15;
        public WebProxySettings WebProxySettings { get; set; }
    }
}

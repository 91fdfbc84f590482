// Stand-in for the gateway server, for development and tests only.
// Which agent (by its AgentId header) is connected to the hub on which connection.

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Gateway
{
    public class AgentConnections
    {
        private readonly ConcurrentDictionary<string, string> connectionIdsByAgentId =
            new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static string NormalizeAgentId(string agentId)
        {
            if (string.IsNullOrWhiteSpace(agentId))
            {
                return null;
            }

            return Guid.TryParse(agentId.Trim(), out Guid guid) ? guid.ToString("D") : agentId.Trim();
        }

        public void Connected(string agentId, string connectionId)
        {
            this.connectionIdsByAgentId[NormalizeAgentId(agentId)] = connectionId;
        }

        public void Disconnected(string agentId, string connectionId)
        {
            // Only forget the agent if it has not reconnected on another connection meanwhile.
            this.connectionIdsByAgentId.TryRemove(new KeyValuePair<string, string>(NormalizeAgentId(agentId), connectionId));
        }

        public bool IsConnected(string agentId)
        {
            return this.TryGetConnectionId(agentId, out _);
        }

        public bool TryGetConnectionId(string agentId, out string connectionId)
        {
            connectionId = null;
            string key = NormalizeAgentId(agentId);
            return key != null && this.connectionIdsByAgentId.TryGetValue(key, out connectionId);
        }

        public IReadOnlyList<string> ConnectedAgentIds()
        {
            return this.connectionIdsByAgentId.Keys.OrderBy(id => id).ToList();
        }
    }
}

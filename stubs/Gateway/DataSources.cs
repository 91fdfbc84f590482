// Stand-in for the gateway server, for development and tests only.
// The data source API the agent calls, with its pairing state kept in memory.

using System;
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Gateway
{
    public class DataSource
    {
        public Guid PairingKey { get; set; }

        public string AgentId { get; set; }

        public bool Paired { get; set; }
    }

    public class DataSourceStore
    {
        private readonly ConcurrentDictionary<Guid, DataSource> dataSources = new ConcurrentDictionary<Guid, DataSource>();
        private readonly AgentConnections agentConnections;

        public DataSourceStore(AgentConnections agentConnections)
        {
            this.agentConnections = agentConnections;
        }

        public Guid Create(string agentId)
        {
            DataSource dataSource = new DataSource
            {
                PairingKey = Guid.NewGuid(),
                AgentId = AgentConnections.NormalizeAgentId(agentId),
            };
            this.dataSources[dataSource.PairingKey] = dataSource;
            return dataSource.PairingKey;
        }

        public bool Delete(Guid pairingKey)
        {
            return this.dataSources.TryRemove(pairingKey, out _);
        }

        public bool Pair(Guid pairingKey)
        {
            if (!this.dataSources.TryGetValue(pairingKey, out DataSource dataSource))
            {
                return false;
            }

            dataSource.Paired = true;
            return true;
        }

        // One of Unknown, NotPaired, IsPending, AgentOffline, AgentOnline, DecryptFailed; null for an unknown key.
        public string Status(Guid pairingKey)
        {
            if (!this.dataSources.TryGetValue(pairingKey, out DataSource dataSource))
            {
                return null;
            }

            if (!dataSource.Paired)
            {
                return "NotPaired";
            }

            // Only NotPaired, AgentOnline or AgentOffline ever come from this store; the Unknown,
            // IsPending and DecryptFailed values listed above are never returned here.
            return this.agentConnections.IsConnected(dataSource.AgentId) ? "AgentOnline" : "AgentOffline";
        }
    }

    public static class DataSourceEndpoints
    {
        public static void Map(WebApplication app)
        {
            ILogger logger = app.Services.GetRequiredService<ILoggerFactory>().CreateLogger("Gateway.DataSources");
            DataSourceStore store = app.Services.GetRequiredService<DataSourceStore>();

            app.MapPost("api/agents/{agentId}/datasources", (string agentId) =>
            {
                Guid pairingKey = store.Create(agentId);
                logger.LogInformation("Agent {AgentId} created data source {PairingKey}", agentId, pairingKey);
                return Results.Json(pairingKey.ToString("D"));
            });

            app.MapDelete("api/agents/{agentId}/datasources/{pairingKey:guid}", (string agentId, Guid pairingKey) =>
            {
                bool deleted = store.Delete(pairingKey);
                logger.LogInformation("Agent {AgentId} deleted data source {PairingKey}: {Deleted}", agentId, pairingKey, deleted);
                return deleted ? Results.Ok() : Results.NotFound();
            });

            app.MapGet("api/agents/{agentId}/datasources/{pairingKey:guid}/status", (string agentId, Guid pairingKey) =>
            {
                string status = store.Status(pairingKey);
                logger.LogInformation("Agent {AgentId} asked the status of {PairingKey}: {Status}", agentId, pairingKey, status ?? "not found");
                return status == null ? Results.NotFound() : Results.Json(status);
            });

            // For a person: what the user does in the gateway's UI.
            app.MapPost("api/datasources/{pairingKey:guid}/pair", (Guid pairingKey) =>
            {
                bool paired = store.Pair(pairingKey);
                logger.LogInformation("Data source {PairingKey} paired: {Paired}", pairingKey, paired);
                return paired ? Results.Ok() : Results.NotFound();
            });
        }
    }
}

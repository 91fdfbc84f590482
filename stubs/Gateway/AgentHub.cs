// Stand-in for the gateway server, for development and tests only.
// The SignalR hub the agent connects to (/agenthub) and the messages exchanged on it.

using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;

namespace Gateway
{
    // Sent to the agent as "request".
    public class AgentRequestMessage
    {
        public string Id { get; set; }

        public string Type { get; set; }

        public Guid DataSourceId { get; set; }

        public string CorrelationId { get; set; }

        public int? TimeoutInSeconds { get; set; }

        public string ResponsePostUrl { get; set; }

        public string AcceptEncoding { get; set; }

        public string Instructions { get; set; }
    }

    // Sent to the agent as "cancelrequest".
    public class CancelRequestMessage
    {
        public string Id { get; set; }

        public string CorrelationId { get; set; }
    }

    // Sent to the agent as "signal-request-existence".
    public class RequestExistenceQuery
    {
        public Guid Id { get; set; }

        public string CorrelationId { get; set; }
    }

    // Received from the agent with SendRequestAck.
    public class RequestAckMessage
    {
        public string Id { get; set; }

        public string CorrelationId { get; set; }
    }

    // Received from the agent with SignalRequestExistence.
    public class RequestExistenceAnswer
    {
        public string Id { get; set; }

        public string CorrelationId { get; set; }

        public bool RequestExists { get; set; }
    }

    public class AgentHub : Hub
    {
        private const string AgentIdItem = "AgentId";

        private readonly AgentConnections agentConnections;
        private readonly RequestTracker requestTracker;
        private readonly ILogger<AgentHub> logger;

        public AgentHub(AgentConnections agentConnections, RequestTracker requestTracker, ILogger<AgentHub> logger)
        {
            this.agentConnections = agentConnections;
            this.requestTracker = requestTracker;
            this.logger = logger;
        }

        public override Task OnConnectedAsync()
        {
            HttpContext httpContext = this.Context.GetHttpContext();
            string agentId = AgentConnections.NormalizeAgentId(httpContext?.Request.Headers["AgentId"].ToString());
            string version = httpContext?.Request.Headers["Version"].ToString();

            if (agentId == null)
            {
                this.logger.LogWarning("Connection {ConnectionId} has no AgentId header; it will not get requests", this.Context.ConnectionId);
            }
            else
            {
                this.Context.Items[AgentIdItem] = agentId;
                this.agentConnections.Connected(agentId, this.Context.ConnectionId);
                this.logger.LogInformation(
                    "Agent {AgentId} (version {Version}) connected on {ConnectionId}", agentId, version, this.Context.ConnectionId);
            }

            return base.OnConnectedAsync();
        }

        public override Task OnDisconnectedAsync(Exception exception)
        {
            if (this.Context.Items.TryGetValue(AgentIdItem, out object agentId))
            {
                this.agentConnections.Disconnected((string)agentId, this.Context.ConnectionId);
                this.logger.LogInformation(
                    "Agent {AgentId} disconnected from {ConnectionId} ({Reason})",
                    agentId,
                    this.Context.ConnectionId,
                    exception?.Message ?? "closed");
            }

            return base.OnDisconnectedAsync(exception);
        }

        public Task SendRequestAck(RequestAckMessage ack)
        {
            this.logger.LogInformation(
                "Agent {AgentId} acknowledged request {RequestId} (correlation {CorrelationId})",
                this.AgentId(),
                ack?.Id,
                ack?.CorrelationId);
            this.requestTracker.Acknowledged(ack?.Id);
            return Task.CompletedTask;
        }

        public Task SignalRequestExistence(RequestExistenceAnswer answer)
        {
            this.logger.LogInformation(
                "Agent {AgentId} says request {RequestId} exists: {RequestExists} (correlation {CorrelationId})",
                this.AgentId(),
                answer?.Id,
                answer?.RequestExists,
                answer?.CorrelationId);
            if (answer != null && !this.requestTracker.AnswerExistence(answer))
            {
                this.logger.LogWarning("Nobody is waiting for the existence answer {CorrelationId}", answer.CorrelationId);
            }

            return Task.CompletedTask;
        }

        private string AgentId()
        {
            return this.Context.Items.TryGetValue(AgentIdItem, out object agentId) ? (string)agentId : "(unknown)";
        }
    }
}

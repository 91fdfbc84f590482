// Stand-in for the gateway server, for development and tests only.
// Lets a person drive the agent (api/requests ...) and takes the results the agent posts (results/{requestId}).

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Gateway
{
    // What a person posts to api/requests.
    public class PersonRequest
    {
        // May be left out when exactly one agent is connected.
        public string AgentId { get; set; }

        // sql, file or info.
        public string Type { get; set; }

        public Guid? DataSourceId { get; set; }

        // A JSON object or a string holding JSON; sent on as a string.
        public JsonElement Instructions { get; set; }

        // Defaults to gzip.
        public string AcceptEncoding { get; set; }

        public int? TimeoutInSeconds { get; set; }
    }

    public static class RequestEndpoints
    {
        private static readonly TimeSpan DefaultWait = TimeSpan.FromSeconds(60);
        private static readonly TimeSpan ExistenceWait = TimeSpan.FromSeconds(10);

        public static void Map(WebApplication app)
        {
            ILogger logger = app.Services.GetRequiredService<ILoggerFactory>().CreateLogger("Gateway.Requests");
            AgentConnections agents = app.Services.GetRequiredService<AgentConnections>();
            RequestTracker tracker = app.Services.GetRequiredService<RequestTracker>();
            IHubContext<AgentHub> hub = app.Services.GetRequiredService<IHubContext<AgentHub>>();

            app.MapGet("api/agents", () => Results.Json(new { connectedAgentIds = agents.ConnectedAgentIds() }));

            app.MapPost("api/requests", async (PersonRequest body, HttpContext httpContext) =>
            {
                if (body == null || string.IsNullOrWhiteSpace(body.Type))
                {
                    return Error(400, "type (sql, file or info) is required");
                }

                if (!TryFindAgent(agents, body.AgentId, out string agentId, out string connectionId, out IResult problem))
                {
                    return problem;
                }

                Guid id = Guid.NewGuid();
                TrackedRequest tracked = new TrackedRequest
                {
                    Id = id,
                    AgentId = agentId,
                    CorrelationId = Guid.NewGuid().ToString("D"),
                    Type = body.Type,
                    SentAt = DateTimeOffset.UtcNow,
                };
                tracker.Add(tracked);

                HttpRequest request = httpContext.Request;
                AgentRequestMessage message = new AgentRequestMessage
                {
                    Id = id.ToString("D"),
                    Type = body.Type,
                    DataSourceId = body.DataSourceId ?? Guid.Empty,
                    CorrelationId = tracked.CorrelationId,
                    TimeoutInSeconds = body.TimeoutInSeconds,
                    ResponsePostUrl = $"{request.Scheme}://{request.Host}{request.PathBase}/results/{id:D}",
                    AcceptEncoding = string.IsNullOrWhiteSpace(body.AcceptEncoding) ? "gzip" : body.AcceptEncoding,
                    Instructions = InstructionsText(body.Instructions),
                };

                logger.LogInformation(
                    "Sending {Type} request {RequestId} to agent {AgentId}: {Instructions}", message.Type, id, agentId, message.Instructions);
                await hub.Clients.Client(connectionId).SendAsync("request", message, httpContext.RequestAborted);

                TimeSpan wait = body.TimeoutInSeconds.HasValue
                    ? TimeSpan.FromSeconds(Math.Max(1, body.TimeoutInSeconds.Value) + 5)
                    : DefaultWait;
                ReceivedResult result;
                try
                {
                    result = await tracked.Result.Task.WaitAsync(wait, httpContext.RequestAborted);
                }
                catch (TimeoutException)
                {
                    logger.LogWarning("No result for request {RequestId} within {Seconds} s", id, wait.TotalSeconds);
                    return Results.Json(
                        new
                        {
                            id,
                            acknowledged = tracked.Acknowledged,
                            error = $"no result within {wait.TotalSeconds} s (see GET api/requests/{id:D} later)",
                        },
                        statusCode: 504);
                }

                return await ResultResponse(tracked, result);
            });

            app.MapGet("api/requests/{id:guid}", async (Guid id) =>
            {
                if (!tracker.TryGet(id, out TrackedRequest tracked))
                {
                    return Error(404, $"unknown request {id}");
                }

                if (!tracked.Result.Task.IsCompleted)
                {
                    return Results.Json(new { id, agentId = tracked.AgentId, acknowledged = tracked.Acknowledged, status = "waiting" });
                }

                return await ResultResponse(tracked, tracked.Result.Task.Result);
            });

            app.MapPost("api/requests/{id:guid}/cancel", async (Guid id, string? agentId, HttpContext httpContext) =>
            {
                if (!TryFindAgentOfRequest(agents, tracker, id, agentId, out TrackedRequest tracked, out string connectionId, out IResult problem))
                {
                    return problem;
                }

                CancelRequestMessage message = new CancelRequestMessage
                {
                    Id = id.ToString("D"),
                    CorrelationId = tracked?.CorrelationId ?? Guid.NewGuid().ToString("D"),
                };
                logger.LogInformation("Sending cancelrequest for {RequestId}", id);
                await hub.Clients.Client(connectionId).SendAsync("cancelrequest", message, httpContext.RequestAborted);
                return Results.Json(new { id, cancelSent = true });
            });

            app.MapGet("api/requests/{id:guid}/exists", async (Guid id, string? agentId, HttpContext httpContext) =>
            {
                if (!TryFindAgentOfRequest(agents, tracker, id, agentId, out _, out string connectionId, out IResult problem))
                {
                    return problem;
                }

                RequestExistenceQuery message = new RequestExistenceQuery
                {
                    Id = id,
                    CorrelationId = Guid.NewGuid().ToString("D"),
                };
                Task<bool> answer = tracker.AskExistence(id, message.CorrelationId);
                try
                {
                    logger.LogInformation("Sending signal-request-existence for {RequestId} ({CorrelationId})", id, message.CorrelationId);
                    await hub.Clients.Client(connectionId).SendAsync("signal-request-existence", message, httpContext.RequestAborted);
                    bool exists = await answer.WaitAsync(ExistenceWait, httpContext.RequestAborted);
                    return Results.Json(new { id, requestExists = exists });
                }
                catch (TimeoutException)
                {
                    return Error(504, $"the agent did not answer within {ExistenceWait.TotalSeconds} s");
                }
                finally
                {
                    tracker.ForgetExistenceQuestion(message.CorrelationId);
                }
            });

            // The ResponsePostUrl of each request: the agent posts the result here (multipart, chunked).
            app.MapPost("results/{requestId}", async (string requestId, HttpRequest request) =>
            {
                MemoryStream body = new MemoryStream();
                await request.Body.CopyToAsync(body, request.HttpContext.RequestAborted);
                ReceivedResult result = new ReceivedResult
                {
                    ContentType = request.ContentType,
                    Body = body.ToArray(),
                    ReceivedAt = DateTimeOffset.UtcNow,
                };

                bool known = Guid.TryParse(requestId, out Guid id) && tracker.ResultReceived(id, result);
                logger.Log(
                    known ? LogLevel.Information : LogLevel.Warning,
                    "Result for {Known} request {RequestId}: {Bytes} bytes of {ContentType} (agent {AgentId})",
                    known ? "known" : "unknown",
                    requestId,
                    result.Body.Length,
                    result.ContentType,
                    request.Headers["AgentId"].ToString());
                return Results.Ok();
            });
        }

        private static async Task<IResult> ResultResponse(TrackedRequest tracked, ReceivedResult result)
        {
            List<ResultPart> parts;
            try
            {
                parts = await ResultDecoder.DecodeAsync(result);
            }
            catch (Exception exception) when (exception is IOException || exception is InvalidDataException)
            {
                return Results.Json(new
                {
                    id = tracked.Id,
                    contentType = result.ContentType,
                    size = result.Body.Length,
                    error = $"could not read the multipart body: {exception.Message}",
                });
            }

            return Results.Json(new
            {
                id = tracked.Id,
                agentId = tracked.AgentId,
                acknowledged = tracked.Acknowledged,
                seconds = Math.Round((result.ReceivedAt - tracked.SentAt).TotalSeconds, 3),
                contentType = result.ContentType,
                size = result.Body.Length,
                parts,
            });
        }

        private static string InstructionsText(JsonElement instructions)
        {
            switch (instructions.ValueKind)
            {
                case JsonValueKind.Undefined:
                case JsonValueKind.Null:
                    return "{}";
                case JsonValueKind.String:
                    return instructions.GetString();
                default:
                    return instructions.GetRawText();
            }
        }

        private static bool TryFindAgent(
            AgentConnections agents, string requestedAgentId, out string agentId, out string connectionId, out IResult problem)
        {
            problem = null;
            connectionId = null;
            agentId = AgentConnections.NormalizeAgentId(requestedAgentId);

            if (agentId == null)
            {
                IReadOnlyList<string> connected = agents.ConnectedAgentIds();
                if (connected.Count != 1)
                {
                    problem = Error(
                        409,
                        $"{connected.Count} agents are connected; say which with agentId",
                        connected);
                    return false;
                }

                agentId = connected[0];
            }

            if (!agents.TryGetConnectionId(agentId, out connectionId))
            {
                problem = Error(409, $"agent {agentId} is not connected", agents.ConnectedAgentIds());
                return false;
            }

            return true;
        }

        // The agent that got the request; for a request this gateway does not know, the agent named or the only one.
        private static bool TryFindAgentOfRequest(
            AgentConnections agents,
            RequestTracker tracker,
            Guid id,
            string requestedAgentId,
            out TrackedRequest tracked,
            out string connectionId,
            out IResult problem)
        {
            string agentId = requestedAgentId;
            if (tracker.TryGet(id, out tracked) && string.IsNullOrWhiteSpace(agentId))
            {
                agentId = tracked.AgentId;
            }

            return TryFindAgent(agents, agentId, out _, out connectionId, out problem);
        }

        private static IResult Error(int statusCode, string error, IReadOnlyList<string> connectedAgentIds = null)
        {
            return Results.Json(new { error, connectedAgentIds }, statusCode: statusCode);
        }
    }
}

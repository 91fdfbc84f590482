/*
 * Keeps a SignalR connection from the agent to the gateway hub and forwards incoming messages to
 * callbacks set by the consumer. StartConnection builds the connection, subscribes the request,
 * cancellation and existence messages, and starts connecting. Both the first connection and
 * reconnects after a close retry with random delays until the stop token is cancelled.
 * Acknowledgements and existence replies go out over the same connection and only log their
 * failures. The callback properties must be set before messages arrive, because a message seen
 * while its callback is null is only logged.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR.Client;
using Serilog;

namespace Taxation.Gateway.Agent.RequestHandling
{
    public class SignalRAgentRequestListener : IAgentRequestListener
    {
        private readonly AgentSettings settings;
        private readonly IWebProxy proxy;
        private HubConnection connection;
        /// <summary>
        /// Cancelled by StopConnection. It aborts pending StartAsync calls and retry delays, which
        /// ends the reconnect loop.
        /// </summary>
        private readonly CancellationTokenSource stopAgentTokenSource = new CancellationTokenSource();

        public SignalRAgentRequestListener(AgentSettings settings, IWebProxy proxy)
        {
            this.settings = settings;
            this.proxy = proxy;
        }

        public Func<Request, Task> RequestReceived { get; set; }

        public Action<CancellationRequest> CancellationRequestReceived { get; set; }

        public Func<ExistenceRequest, Task> ExistenceRequestReceived { get; set; }

        public Task StartConnection()
        {
            // Standard Uri resolution applies: a base ending in a slash keeps its last segment,
            // while one without a slash loses that segment to agenthub.
            var uri = new Uri(new Uri(settings.GatewayNotificationUrl), "agenthub");

            var version = Assembly.GetEntryAssembly().GetName().Version;
            Log.Information("Configuring request hub via SignalR to '{url}'", uri);
            connection = new HubConnectionBuilder()
                .WithUrl(uri, options =>
                {
                    options.Headers = new Dictionary<string, string>
                    {
                        {"AgentId", settings.Id.ToString() },
                        {"Version", version.ToString() }
                    };
                    // SkipNegotiation is only allowed with the WebSockets transport, so these two
                    // settings go together.
                    options.Transports = HttpTransportType.WebSockets;
                    options.SkipNegotiation = true;
#pragma warning disable CA2000 // Dispose objects before losing scope
                    options.Proxy = proxy;
#pragma warning restore CA2000 // Dispose objects before losing scope
                })
                .ConfigureLogging(logging => logging.AddSerilog())
                .Build();

            // If the server sends nothing for 12 seconds, the client treats the connection as lost
            // and raises Closed, which starts a reconnect.
            connection.ServerTimeout = TimeSpan.FromSeconds(12);
            connection.On<Request>("request", async request =>
            {
                Log.Verbose(
                    "Received request ID '{RequestId}' of type '{RequestType}' with correlation '{CorrelationId}' from request hub (SignalR)",
                    request.Id,
                    request.Type,
                    request.CorrelationId);

                if (RequestReceived != null)
                {
                    await RequestReceived(request);
                }
            });

            connection.On<CancellationRequest>("cancelrequest", cancellationRequest =>
            {
                Log.Verbose("Received cancellation of request ID '{RequestId}' from cancellation request hub (SignalR)",
                    cancellationRequest.Id);

                // Invoked synchronously, since unlike the other two handlers this callback returns
                // no task.
                CancellationRequestReceived?.Invoke(cancellationRequest);
            });

            connection.On<ExistenceRequest>("signal-request-existence", async(request) =>
            {
                Log.Verbose("Signaling existence of request ID '{RequestId}' with correlation '{CorrelationId}' from request hub (SignalR)",
                    request.Id, request.CorrelationId);

                if (ExistenceRequestReceived != null)
                {
                    await ExistenceRequestReceived(request);
                }
            });

            // Subscribed before the first Connect, so a drop at any point after connecting
            // triggers a reconnect.
            connection.Closed += Connection_Closed;
            return Connect();
        }

        public void StopConnection()
        {
            // Only cancels the token. The open connection itself is not stopped here.
            stopAgentTokenSource.Cancel();
        }

        public async Task SignalRequestExistence(SignalRequestExistenceRequest request)
        {
            try
            {
                // SendAsync completes once the message is sent, without waiting for the hub method
                // to finish. Failures are logged, not rethrown.
                await connection.SendAsync("SignalRequestExistence", request);
            }
            catch (Exception e)
            {
                Log.Warning(e, "Failed to send reply for request exists message for request '{RequestId} with correlation ID '{CorrelationId}'", request.Id, request.CorrelationId);
            }
        }

        public async Task SendRequestAck(SendRequestAckRequest request)
        {
            try
            {
                Log.Verbose("Sending ACK for request '{RequestId}' with correlation ID '{CorrelationId}'", request.Id, request.CorrelationId);
                // InvokeAsync waits for the hub method to complete, so a server-side error
                // surfaces here and is logged as a warning.
                await connection.InvokeAsync("SendRequestAck", request);
            }
            catch (Exception e)
            {
                Log.Warning(e, "Failed to send ACK for request '{RequestId} with correlation ID '{CorrelationId}'", request.Id, request.CorrelationId);
            }
        }

        private async Task Connect()
        {
            Log.Verbose("Connecting to request hub (SignalR)");

            // ContinueWith with an async lambda returns a nested task that is not unwrapped. The
            // await therefore completes once the continuation reaches its first await, and retries
            // carry on in the background.
            await connection.StartAsync(stopAgentTokenSource.Token)
                .ContinueWith(async t =>
                {
                    if (t.IsFaulted || connection.State == HubConnectionState.Disconnected)
                    {
                        Log.Warning("Could not open connection to request hub (SignalR). " +
                                       t.Exception?.Message);

                        // Waits 2000 to 3999 ms before trying again. Once the stop token is
                        // cancelled this delay throws, and the loop ends.
                        await Task.Delay(CreateJitter(2000, 4000), stopAgentTokenSource.Token);
                        await Connect();
                    }
                    else
                    {
                        Log.Information("Connected to request hub (SignalR)");
                    }
                });
        }

        private int CreateJitter(int minAmount, int maxAmount)
        {
            // Random.Next excludes the upper bound, so (2000, 4000) yields 2000 to 3999.
            return new Random().Next(minAmount, maxAmount);
        }

        private async Task Connection_Closed(Exception arg)
        {
            Log.Information("Lost connection to request hub (SignalR)");
            // This random delay of 0 to 1999 ms is not tied to the stop token. After stopping, the
            // following Connect fails and its own retry delay throws.
            await Task.Delay(CreateJitter(0, 2000));
            await Connect();
        }
    }
}

/*
 * A hosted service. StartAsync points the listener's three callbacks at this class and starts the
 * connection without waiting for it. Each request gets its own CancellationTokenSource in
 * runningRequests, keyed by request id. A cancellation request looks the source up and cancels it,
 * and an existence query answers whether the id is still present. A request is acknowledged, then
 * handled on the thread pool. Any failure is logged and sent to the same post URL as an error
 * part, and the entry is removed at the end in every case.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Serilog;
using Taxation.Gateway.Agent.DataSources;

namespace Taxation.Gateway.Agent.RequestHandling
{
    /// <summary>
    /// Joins the request listener to the handlers: each request runs off the hub's message loop
    /// with a token that its cancellation request cancels, and its parts are posted to the
    /// request's ResponsePostUrl.
    /// </summary>
    public class RequestService : IHostedService
    {
        private readonly IAgentRequestListener listener;
        private readonly IDataSourceService dataSourceService;
        /// <summary>
        /// Maps a request Type to its handler. HandleRequest treats a null result as an unknown
        /// type.
        /// </summary>
        private readonly Func<string, IRequestHandler> getRequestHandler;
        private readonly IResultSender resultSender;
        /// <summary>
        /// Keys ignore case, so an existence query's lower-case Guid.ToString() matches an id sent
        /// in upper case. Entries are added on receipt and removed in HandleRequest's finally
        /// block.
        /// </summary>
        private readonly ConcurrentDictionary<string, CancellationTokenSource> runningRequests =
            new ConcurrentDictionary<string, CancellationTokenSource>(StringComparer.OrdinalIgnoreCase);

        public RequestService(IAgentRequestListener listener, IDataSourceService dataSourceService, Func<string, IRequestHandler> getRequestHandler, IResultSender resultSender)
        {
            this.listener = listener;
            this.dataSourceService = dataSourceService;
            this.getRequestHandler = getRequestHandler;
            this.resultSender = resultSender;
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            this.listener.RequestReceived = this.OnRequestReceived;
            this.listener.CancellationRequestReceived = this.OnCancellationRequestReceived;
            this.listener.ExistenceRequestReceived = this.OnExistenceRequestReceived;
            // The connection retries until it is up, so the web host does not wait for it.
            _ = this.listener.StartConnection();
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            this.listener.StopConnection();
            return Task.CompletedTask;
        }

        private Task OnRequestReceived(Request request)
        {
            var cancellationTokenSource = new CancellationTokenSource();
            request.CancellationToken = cancellationTokenSource.Token;
            // A repeated id replaces the earlier source, so a later cancel reaches only the newest
            // run. Whichever run finishes first removes the shared entry.
            this.runningRequests[request.Id] = cancellationTokenSource;
            // Not awaited, so the listener's callback returns at once. The acknowledgement goes
            // out before handling starts, so the gateway learns of receipt even when a request
            // runs long.
            _ = Task.Run(async () =>
            {
                await this.listener.SendRequestAck(new SendRequestAckRequest { Id = request.Id, CorrelationId = request.CorrelationId });
                await this.HandleRequest(request);
            });
            return Task.CompletedTask;
        }

        private async Task HandleRequest(Request request)
        {
            try
            {
                // Both an unknown type and an unknown data source, through GetDataSource's
                // KeyNotFoundException, end in the catch block below and are reported as errors.
                IRequestHandler handler = this.getRequestHandler(request.Type)
                    ?? throw new Exception("Unknown request type: " + request.Type);
                DataSource dataSource = this.dataSourceService.GetDataSource(request.DataSourceId);
                // The handler runs inside the sender's writeResult callback, so everything it
                // writes goes to the request's ResponsePostUrl with the request's token.
                await this.resultSender.SendResult(request.CancellationToken, request.ResponsePostUrl, request.AcceptEncoding, null,
                    sendPart => handler.ExecuteAsync(request, dataSource, sendPart));
            }
            catch (Exception e)
            {
                Log.Error(e, "Request ID '{RequestId}' of type '{RequestType}' with correlation ID '{CorrelationId}' failed", request.Id, request.Type, request.CorrelationId);
                try
                {
                    // Uses CancellationToken.None, so a cancelled request still reports its error,
                    // for example the message of the cancellation exception. The error is sent as
                    // a single text/plain part named error, whose body is the exception message.
                    await this.resultSender.SendResult(CancellationToken.None, request.ResponsePostUrl, request.AcceptEncoding, null,
                        sendPart => sendPart("error", "text/plain", null, streamWriter => streamWriter.WriteAsync(e.Message)));
                }
                catch (Exception sendException)
                {
                    // A failure to send the error is only logged, so HandleRequest never throws
                    // and the task started in OnRequestReceived does not fault.
                    Log.Error(sendException, "Could not send the error of request ID '{RequestId}'", request.Id);
                }
            }
            finally
            {
                // Runs after success or failure, so existence queries answer false once the
                // request has finished.
                this.runningRequests.TryRemove(request.Id, out _);
            }
        }

        private void OnCancellationRequestReceived(CancellationRequest request)
        {
            // Ids that are unknown or already finished are ignored. Cancel only signals the token;
            // the handler has to observe it.
            if (this.runningRequests.TryGetValue(request.Id, out CancellationTokenSource cancellationTokenSource))
            {
                Log.Information("Cancelling request ID '{RequestId}'", request.Id);
                cancellationTokenSource.Cancel();
            }
        }

        private Task OnExistenceRequestReceived(ExistenceRequest request)
        {
            // The query's Id is a Guid. Its ToString() is matched against the string keys through
            // the case-insensitive comparer.
            return this.listener.SignalRequestExistence(new SignalRequestExistenceRequest
            {
                Id = request.Id,
                CorrelationId = request.CorrelationId,
                RequestExists = this.runningRequests.ContainsKey(request.Id.ToString())
            });
        }
    }
}

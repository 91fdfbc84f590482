/*
 * Runs an info request. It parses the JSON instructions, resolves the sender for the execution
 * type, and passes that sender the data source ID taken from the request.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Serilog;
using Taxation.Gateway.Agent.DataSources;

namespace Taxation.Gateway.Agent.RequestHandling.Info
{
    public class InfoRequestHandler : IRequestHandler
    {
        private readonly Func<string, IInfoResultSender> getResultSender;

        public InfoRequestHandler(Func<string, IInfoResultSender> getResultSender)
        {
            this.getResultSender = getResultSender;
        }

        public async Task ExecuteAsync(Request request, DataSource dataSource, SendPart sendPart)
        {
            // A request already cancelled returns before parsing, so nothing is sent.
            if (request.CancellationToken.IsCancellationRequested)
            {
                return;
            }
            var infoRequest = JsonConvert.DeserializeObject<InfoRequest>(request.Instructions);
            Log.Information("Processing Info request ID '{RequestId}' on data source '{DataSourceId}'. ExecutionType {ExecutionType}",
                request.Id,
                request.DataSourceId,
                infoRequest.ExecutionType);

            // Only the ID is passed on, so a sender such as DataSourceNameResultSender fetches the
            // data source itself.
            IInfoResultSender infoResultSender = getResultSender(infoRequest.ExecutionType);
            if (infoResultSender == null)
            {
                throw new Exception("Unknown Info execution type: " + infoRequest.ExecutionType);
            }
            await infoResultSender.SendResult(infoRequest, request.DataSourceId, request.CancellationToken, sendPart);
        }
    }
}

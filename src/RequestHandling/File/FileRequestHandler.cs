/*
 * Runs a file request. It reads the JSON instructions, picks the result sender for the
 * ExecutionType, builds a permission service from the data source's file access rules, and hands
 * both to the sender together with the request's cancellation token.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Serilog;
using Taxation.Gateway.Agent.DataSources;

namespace Taxation.Gateway.Agent.RequestHandling.File
{
    public class FileRequestHandler : IRequestHandler
    {
        private readonly Func<string, IFileResultSender> getResultSender;
        private readonly FilePermissionServiceFactory filePermissionServiceFactory;

        public FileRequestHandler(Func<string, IFileResultSender> getResultSender, FilePermissionServiceFactory filePermissionServiceFactory)
        {
            this.getResultSender = getResultSender;
            this.filePermissionServiceFactory = filePermissionServiceFactory;
        }

        public async Task ExecuteAsync(Request request, DataSource dataSource, SendPart sendPart)
        {
            // A request already cancelled returns before its instructions are parsed, so no part
            // is sent.
            if (request.CancellationToken.IsCancellationRequested)
            {
                return;
            }

            var fileRequest = JsonConvert.DeserializeObject<FileRequest>(request.Instructions);
            Log.Information("Processing File request ID '{RequestId}' on data source '{DataSourceId}'. ExecutionType {ExecutionType} Path '{Path}'",
                request.Id,
                request.DataSourceId,
                fileRequest.ExecutionType,
                fileRequest.Path ?? "(default)");

            var fileResultSender = getResultSender(fileRequest.ExecutionType);
            if (fileResultSender == null)
            {
                throw new Exception("Unknown File execution type: " + fileRequest.ExecutionType);
            }

            // Built for each request so that each data source's own allowed paths are enforced.
            var filePermissionService = filePermissionServiceFactory(dataSource.FileAccess);

            await fileResultSender.SendResult(fileRequest, filePermissionService, request.CancellationToken, sendPart);
        }
    }
}

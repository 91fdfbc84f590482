/*
 * Sends the name of the request's data source as a text part named dataSourceName.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using Taxation.Gateway.Agent.DataSources;

namespace Taxation.Gateway.Agent.RequestHandling.Info
{
    public class DataSourceNameResultSender : IInfoResultSender
    {
        public const string ResultType = "dataSourceName";
        private readonly IDataSourceService dataSourceService;

        public DataSourceNameResultSender(IDataSourceService dataSourceService)
        {
            this.dataSourceService = dataSourceService;
        }

        public async Task SendResult(InfoRequest request, Guid dataSourceId, CancellationToken cancellationToken, SendPart sendPart)
        {
            await sendPart(ResultType, "text/plain", null, async streamWriter =>
            {
                // The data source is looked up by its ID only when the writer callback runs.
                await streamWriter.WriteAsync(dataSourceService.GetDataSource(dataSourceId).Name);
            });
        }
    }
}

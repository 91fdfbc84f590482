/*
 * Lists all data sources with a live status each and deletes them on request. Each stored data
 * source is mapped to a view row, and the service is asked for its status unless the stored status
 * already says the password could not be decrypted. The status then selects a fixed display
 * message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Taxation.Gateway.Agent.DataSources;

namespace Taxation.Gateway.Agent.Pages
{
    public class IndexModel : PageModel
    {
        private readonly IDataSourceService dataSourceService;

        private readonly IDictionary<DataSourceStatus, string> dataSourceStatusMessages;

        public IndexModel(IDataSourceService dataSourceService)
        {
            this.dataSourceService = dataSourceService;

            // Every status MapToViewModel can produce needs an entry here, since the lookup below
            // uses the indexer and a missing key throws.
            dataSourceStatusMessages = new Dictionary<DataSourceStatus, string>
            {
                {DataSourceStatus.Unknown, "Data source is not registered on the Cloud Server"},
                {DataSourceStatus.NotPaired, "Not paired with a data connection"},
                {DataSourceStatus.IsPending, "Is pending"},
                {DataSourceStatus.AgentOffline, "Agent is not connected to the Cloud Server"},
                {DataSourceStatus.AgentOnline, "Up and running"},
                {DataSourceStatus.DecryptFailed, "Unable to decrypt password. Edit the connection and fill in the database password again."}
            };
        }

        public IList<DataSourceViewModel> DataSources { get; set; }

        public void OnGet()
        {
            var dataSources = dataSourceService.GetAllDataSources();
            // Result blocks on each status query in turn, so the queries run one after another.
            this.DataSources = dataSources.Select(ds => MapToViewModel(ds).Result).ToList();
        }

        public async Task<IActionResult> OnPostDeleteAsync(Guid id)
        {
            // Redirects after deleting, so reloading the page does not repeat the post.
            await dataSourceService.RemoveDataSource(id);
            return RedirectToPage("./Index");
        }

        private async Task<DataSourceViewModel> MapToViewModel(DataSource ds)
        {
            // Stays Unknown if the status query throws, so a failing query shows as not
            // registered.
            DataSourceStatus status = DataSourceStatus.Unknown;
            // A stored DecryptFailed is shown as is, without asking the server.
            if (ds.Status != DataSourceStatus.DecryptFailed)
            {
                try
                {
                    status = await dataSourceService.GetDataSourceStatus(ds);
                }
                catch (Exception)
                {
                    // swallow whatever happens :)
                }
            }
            else
            {
                status = DataSourceStatus.DecryptFailed;
            }

            return new DataSourceViewModel
            {
                Name = ds.Name,
                PairingKey = ds.PairingKey,
                Status = status,
                StatusMessage = this.dataSourceStatusMessages[status]
            };
        }
    }
}

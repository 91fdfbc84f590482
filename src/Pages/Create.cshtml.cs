/*
 * Handles the create form. After validation it first gets a new pairing key from the gateway
 * server, then saves the local data source under that key and shows the key. If the local save
 * fails, the server-side registration is removed again, so no orphaned key remains. A server
 * communication error stops the post before anything is saved.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using System;
using Taxation.Gateway.Agent.DataSources;

namespace Taxation.Gateway.Agent.Pages
{
    public class CreateModel : PageModel
    {
        [BindProperty]
        public DataSourceInputModel DataSource { get; set; } = new DataSourceInputModel();

        public IActionResult OnPost([FromServices] IDataSourceService dataSourceService)
        {
            if (!ModelState.IsValid)
            {
                return Page();
            }

            Guid pairingKey;
            try
            {
                // Runs before anything is stored locally; if the server cannot be reached, the
                // page comes back with the error and there is nothing to undo.
                pairingKey = dataSourceService.CreateDataSource();
            }
            catch (GatewayServerCommunicationException e)
            {
                ViewData["ErrorMessage"] = e.Message;
                return Page();
            }

            try
            {
                // A blank name falls back to database and host, e.g. DefaultDatabase "Sales" and
                // Host "db01" give "Sales @ db01".
                string name = string.IsNullOrWhiteSpace(DataSource.Name) ? $"{DataSource.Database.DefaultDatabase} @ {DataSource.Database.Host}" : DataSource.Name;
                DataSource ds = new DataSource
                {
                    PairingKey = pairingKey,
                    Name = name,
                    Host = DataSource.Database.Host,
                    Username = DataSource.Database.Username,
                    Password = DataSource.Database.Password,
                    DefaultDatabase = DataSource.Database.DefaultDatabase,
                    IntegratedSecurity = DataSource.Database.AuthenticationType == AuthenticationType.Windows,
                    FileAccess = new FileAccess
                    {
                        Paths = DataSource.FileAccess.Paths
                    }
                };
                dataSourceService.AddDataSource(ds);

                return RedirectToPage("./ShowKey", new { id = pairingKey });
            }
            catch (InvalidPairingKeyException e)
            {
                ModelState.AddModelError($"{nameof(DataSource)}.{nameof(DataSource.PairingKey)}", e.Message);
                // Blocks until the key created above is removed, undoing the server step before
                // the page is shown again; the other catches below do the same.
                dataSourceService.RemoveDataSource(pairingKey).Wait();
                return Page();
            }
            catch (DataSourceNameAlreadyInUseException e)
            {
                ModelState.AddModelError($"{nameof(DataSource)}.{nameof(DataSource.Name)}", e.Message);
                dataSourceService.RemoveDataSource(pairingKey).Wait();
                return Page();
            }
            catch (Exception e)
            {
                ViewData["ErrorMessage"] = e.Message;
                dataSourceService.RemoveDataSource(pairingKey).Wait();
                return Page();
            }
        }
    }
}

/*
 * Edits an existing data source. GET loads the stored record by pairing key and maps it into the
 * form model; POST maps the validated form back and updates the record. Unlike Create, nothing is
 * registered with or removed from the server here, and the pairing key carried in the form
 * identifies the record.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using System;
using Taxation.Gateway.Agent.DataSources;

namespace Taxation.Gateway.Agent.Pages
{
    [BindProperties]
    public class EditModel : PageModel
    {
        [BindProperty]
        public DataSourceInputModel DataSource { get; set; }

        public IActionResult OnGet(Guid id, [FromServices] IDataSourceService dataSourceService)
        {
            DataSource ds = dataSourceService.GetDataSource(id);

            // IntegratedSecurity maps back to the Windows or SQL Server choice, and PasswordHidden
            // is preloaded with the stored password alongside Password.
            DataSource = new DataSourceInputModel
            {
                PairingKey = ds.PairingKey.ToString(),
                Name = ds.Name,
                Database = new DatabaseInputModel
                {
                    Host = ds.Host,
                    Username = ds.Username,
                    Password = ds.Password,
                    DefaultDatabase = ds.DefaultDatabase,
                    AuthenticationType = ds.IntegratedSecurity ? AuthenticationType.Windows : AuthenticationType.SqlServer,
                    PasswordHidden = ds.Password
                },
                FileAccess = new FileAccessInputModel
                {
                    Paths = ds.FileAccess.Paths
                }
            };

            return Page();
        }

        public IActionResult OnPost([FromServices] IDataSourceService dataSourceService)
        {
            // Validation includes a live connection test and a name uniqueness check that uses the
            // posted PairingKey.
            if (!ModelState.IsValid)
            {
                return Page();
            }

            try
            {
                // A PairingKey that is not a well-formed GUID makes the Guid constructor throw,
                // and the general catch shows that as an error message.
                DataSource ds = new DataSource
                {
                    PairingKey = new Guid(DataSource.PairingKey),
                    Name = DataSource.Name,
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
                dataSourceService.UpdateDataSource(ds);

                return RedirectToPage("./Index");
            }
            catch (DataSourceNameAlreadyInUseException e)
            {
                // A name clash reported by the update is attached to the Name field instead of the
                // page-wide message.
                ModelState.AddModelError($"{nameof(DataSource)}.{nameof(DataSource.Name)}", e.Message);
                return Page();
            }
            catch (Exception e)
            {
                ViewData["ErrorMessage"] = e.Message;
                return Page();
            }
        }
    }
}

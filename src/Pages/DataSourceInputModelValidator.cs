/*
 * Validates the whole data source form: name presence and uniqueness, the nested database and
 * file-access validators, and finally a live test connection to SQL Server. Connection failures
 * become messages attached to the form field most likely at fault, keyed by paths such as
 * "Database.Host", plus one summary failure.
 */
using FluentValidation;
using FluentValidation.Validators;
using Microsoft.Extensions.Configuration;
using System;
using System.Data.SqlClient;
using System.Linq;
using Taxation.Gateway.Agent.DataSources;

namespace Taxation.Gateway.Agent.Pages
{
    public class DataSourceInputModelValidator : AbstractValidator<DataSourceInputModel>
    {
        private readonly IDataSourceService dataSourceService;
        private readonly AgentSettings agentSettings;

        public DataSourceInputModelValidator(IDataSourceService dataSourceService, DatabaseInputModelValidator databaseValidator, FileAccessInputModelValidator fileAccessValidator, AgentSettings agentSettings)
        {
            this.dataSourceService = dataSourceService;
            this.agentSettings = agentSettings;

            // BeUnique receives the whole model, so IsNameUnique gets both the posted PairingKey
            // and the name.
            RuleFor(x => x.Name)
                .NotEmpty()
                    .WithMessage("Name is required")
                .Must(BeUnique)
                    .WithMessage("Name must be unique");

            // DependentRules runs the connection test only when the database validator found no
            // errors, so no connection is tried with an empty host or missing credentials.
            RuleFor(x => x.Database)
                .SetValidator(databaseValidator)
                .DependentRules(() =>
                {
                    RuleFor(x => x.Database)
                        .Custom(BeAbleToConnectToDatabase);
                });

            RuleFor(x => x.FileAccess)
                .SetValidator(fileAccessValidator);
        }

        private void BeAbleToConnectToDatabase(DatabaseInputModel model, CustomContext context)
        {
            // ConnectTimeout comes from AgentSettings and bounds how long a form post waits on an
            // unreachable server.
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder
            {
                DataSource = model.Host,
                InitialCatalog = model.DefaultDatabase,
                IntegratedSecurity = model.AuthenticationType == AuthenticationType.Windows,
                ConnectTimeout = agentSettings.SqlConnectionTimeoutSeconds,
            };

            // SQL Server authentication adds the login; with Windows authentication no credentials
            // go into the string.
            if (model.AuthenticationType == AuthenticationType.SqlServer)
            {
                builder.UserID = model.Username;
                builder.Password = model.Password;
            }

            try
            {
                using (SqlConnection con = new SqlConnection(builder.ToString()))
                {
                    // Opening is the whole test; the connection is closed right away and disposed
                    // by the using block.
                    con.Open();
                    con.Close();
                }
            }
            catch (SqlException e)
            {
                // Known error numbers add a failure on the matching field; numbers not listed add
                // none here and get only the summary below.
                switch (e.Number)
                {
                    case 18456: // Login failed for user.
                        // Under Windows authentication the rejected login is blamed on the
                        // authentication type, otherwise on the password field.
                        context.AddFailure(model.AuthenticationType == AuthenticationType.Windows ? $"{nameof(DataSourceInputModel.Database)}.{nameof(DatabaseInputModel.AuthenticationType)}" : $"{nameof(DataSourceInputModel.Database)}.{nameof(DatabaseInputModel.Password)}", "Login failed");
                        break;

                    case 40607: // No process is running under this connection.
                        context.AddFailure($"{nameof(DataSourceInputModel.Database)}.{nameof(DatabaseInputModel.AuthenticationType)}", "Windows logins are not supported in your version SQL Server");
                        break;

                    case -2: // Timeout
                    case 53: // Neither SQL Server Browser nor SQL Server is available
                    case 11001:  // The specified SQL Server could not be found
                        context.AddFailure($"{nameof(DataSourceInputModel.Database)}.{nameof(DatabaseInputModel.Host)}", "Cannot find SQL Server");
                        break;

                    case -1: // Provider error
                    case 2:  // Named pipes provider
                    case 233:// Named pipes
                        context.AddFailure($"{nameof(DataSourceInputModel.Database)}.{nameof(DatabaseInputModel.Host)}", "Cannot connect to SQL Server");
                        break;

                    case 4060: // Invalid Database
                        context.AddFailure($"{nameof(DataSourceInputModel.Database)}.{nameof(DatabaseInputModel.DefaultDatabase)}", "Cannot find database");
                        break;
                }

                // Always added, so a recognised error yields two failures; every error number in
                // the exception is listed, e.g. a failed login gives "...numbers: 18456".
                context.AddFailure("Could not connect to database.\nSQL Server error numbers: " + string.Join(",", e.Errors.OfType<SqlError>().Select(x => x.Number)));
            }
            catch (Exception)
            {
                // Any other exception while creating or opening the connection gets only this
                // generic summary, with no field attached.
                context.AddFailure("Could not connect to database.");
            }
        }

        private bool BeUnique(DataSourceInputModel model, string name)
        {
            return dataSourceService.IsNameUnique(model.PairingKey, name);
        }
    }
}

/*
 * Checks that the database fields are filled in; runs inside DataSourceInputModelValidator, which
 * tests the connection only after these rules pass.
 */
using FluentValidation;

namespace Taxation.Gateway.Agent.Pages
{
    public class DatabaseInputModelValidator : AbstractValidator<DatabaseInputModel>
    {
        public DatabaseInputModelValidator()
        {
            RuleFor(x => x.Host)
                .NotEmpty()
                    .WithMessage("Server name is required");

            RuleFor(x => x.DefaultDatabase)
                .NotEmpty()
                    .WithMessage("Database is required");

            // Login and password are required only for SQL Server authentication; with Windows
            // authentication they may be empty.
            RuleFor(x => x.Username)
                .NotEmpty()
                    .WithMessage("SQL login is required")
                    .When(x => x.AuthenticationType == AuthenticationType.SqlServer);

            RuleFor(x => x.Password)
                .NotEmpty()
                    .WithMessage("Password is required")
                    .When(x => x.AuthenticationType == AuthenticationType.SqlServer);
        }
    }
}

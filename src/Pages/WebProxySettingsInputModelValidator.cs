/*
 * Requires the proxy host and port only when the proxy is enabled; a disabled proxy passes with
 * both empty.
 */
using FluentValidation;
using Microsoft.Extensions.Configuration;
using System.Data.SqlClient;
using Taxation.Gateway.Agent.DataSources;

namespace Taxation.Gateway.Agent.Pages
{
    public class WebProxySettingsInputModelValidator : AbstractValidator<SettingsModel.WebProxySettingsInputModel>
    {
        public WebProxySettingsInputModelValidator()
        {

            // Only presence is checked; a port value such as "abc" passes this validator.
            RuleFor(x => x.Url)
                .NotEmpty()
                    .WithMessage("Hostname/IP is required")
                    .When(x => x.Enabled);

            RuleFor(x => x.Port)
                .NotEmpty()
                    .WithMessage("Port is required")
                    .When(x => x.Enabled);
        }
    }
}

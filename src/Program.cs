/*
 * Runs the agent as an ASP.NET Core web app with Razor pages. Main sets up the Serilog console
 * logger first, so that failures while building the app are logged as well, then runs the app that
 * CreateApplication returns. CreateApplication adds the required Configuration/agent.json and
 * switches the container to Autofac. It then registers the settings, the proxy, the file system
 * and the data source service as singletons, and the page validators as a new instance per
 * resolve. The proxy built from the settings sits under every HttpClient that the factory creates,
 * so all outgoing HTTP goes through it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Abstractions;
using System.Net;
using System.Net.Http;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;
using Serilog.Events;
using Taxation.Gateway.Agent.DataSources;
using Taxation.Gateway.Agent.Logging;
using Taxation.Gateway.Agent.Pages;
using Taxation.Gateway.Agent.RequestHandling;

namespace Taxation.Gateway.Agent
{
    public class Program
    {
        public static void Main(string[] args)
        {
            // Information and above is logged, except that sources under Microsoft log only
            // Warning and above.
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Information()
                .MinimumLevel.Override("Microsoft", LogEventLevel.Warning)
                .Enrich.With<OperationNameEnricher>()
                .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {OperationName} {Message:lj}{NewLine}{Exception}")
                .CreateLogger();
            try
            {
                // Run blocks until shutdown. An exception from building or running is logged as
                // fatal, and Main then returns normally.
                CreateApplication(args).Run();
            }
            catch (Exception e)
            {
                Log.Fatal(e, "The agent stopped unexpectedly");
            }
            finally
            {
                // Writes out any buffered events before the process exits.
                Log.CloseAndFlush();
            }
        }

        public static WebApplication CreateApplication(string[] args)
        {
            // Configuration/agent.json lies beside the executable, where the Settings page rewrites it.
            string configurationFolder = Path.Join(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName), "Configuration");

            var builder = WebApplication.CreateBuilder(args);
            // optional: false makes a missing agent.json stop startup. It is added after the
            // builder's default sources, so its keys override appsettings.json, environment
            // variables and command-line values. Without reload, a changed file takes effect only
            // after a restart.
            builder.Configuration.AddJsonFile(Path.Join(configurationFolder, "agent.json"), optional: false, reloadOnChange: false);
            builder.Host.UseSerilog();
            // Needed for ConfigureContainer<ContainerBuilder> below to receive the Autofac
            // builder.
            builder.Host.UseServiceProviderFactory(new AutofacServiceProviderFactory());
            builder.Services.AddRazorPages().AddMvcOptions(options =>
            {
                options.ModelValidatorProviders.Add(new FluentValidationModelValidatorProvider());
                // The validators decide what is required.
                options.SuppressImplicitRequiredAttributeForNonNullableReferenceTypes = true;
            });
            // Every client from IHttpClientFactory gets a primary handler that uses the IWebProxy
            // singleton, including the clients DataSourceService uses for gateway calls.
            builder.Services.ConfigureHttpClientDefaults(client => client.ConfigurePrimaryHttpMessageHandler(
                services => new HttpClientHandler { Proxy = services.GetRequiredService<IWebProxy>() }));
            builder.Host.ConfigureContainer<ContainerBuilder>(container =>
            {
                container.RegisterModule<RequestModule>();
                // Binds the Agent section once. If the section is missing, Get returns null, and
                // Autofac then throws when AgentSettings is resolved, because a delegate
                // registration may not return null.
                container.Register(c => c.Resolve<IConfiguration>().GetSection("Agent").Get<AgentSettings>()).SingleInstance();
                container.Register(c => CreateProxy(c.Resolve<AgentSettings>())).As<IWebProxy>().SingleInstance();
                container.RegisterType<FileSystem>().As<IFileSystem>().SingleInstance();
                // Stores datasources.json in the same folder as agent.json. Registering a single
                // instance means one fileLock covers every user of the service in the process.
                container.Register(c => new DataSourceService(c.Resolve<IHttpClientFactory>(), c.Resolve<AgentSettings>(), Path.Join(configurationFolder, "datasources.json")))
                    .As<IDataSourceService>().SingleInstance();
                // Without a lifetime, Autofac creates a new validator on each resolve. The
                // validators are available both as their own type and as each interface they
                // implement.
                container.RegisterType<DatabaseInputModelValidator>().AsSelf().AsImplementedInterfaces();
                container.RegisterType<FileAccessInputModelValidator>().AsSelf().AsImplementedInterfaces();
                container.RegisterType<DataSourceInputModelValidator>().AsSelf().AsImplementedInterfaces();
                container.RegisterType<WebProxySettingsInputModelValidator>().AsSelf().AsImplementedInterfaces();
            });

            var app = builder.Build();
            app.UseRouting();
            app.MapRazorPages();
            return app;
        }

        /// <summary>
        /// Falls back to a direct connection when the settings have no WebProxySettings or
        /// ProxyIsProvided is false. Otherwise the address and the credentials come from
        /// WebProxySettings.
        /// </summary>
        private static IWebProxy CreateProxy(AgentSettings settings)
        {
            // A WebProxy without an address sends every request directly.
            WebProxySettings proxySettings = settings.WebProxySettings;
            return proxySettings != null && proxySettings.ProxyIsProvided
                ? new WebProxy(proxySettings.GetProxyAddress()) { Credentials = proxySettings.GetCredentials() }
                : new WebProxy();
        }
    }
}

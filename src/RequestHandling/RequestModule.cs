/*
 * Autofac module that wires the request pipeline: the hosted request service, the hub listener,
 * the result sender, and lookups from names to handlers and senders. Request handlers, SQL, file
 * and info senders, and database writers are registered under names, and small Func<string, T>
 * delegates turn a name into an instance. Most of these lookups return null for an unknown name,
 * but the response-writer lookup throws. Compression handlers are also keyed by name and picked on
 * each call from the client's Accept-Encoding and the agent settings.
 */
using System;
using System.Linq;
using Autofac;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.Extensions.Hosting;
using Serilog;
using Taxation.Gateway.Agent.RequestHandling.File;
using Taxation.Gateway.Agent.RequestHandling.Info;
using Taxation.Gateway.Agent.RequestHandling.Sql;
using Module = Autofac.Module;

// ReSharper disable once CheckNamespace
namespace Taxation.Gateway.Agent.RequestHandling
{
    using Compression;

    public class RequestModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterModule<CompressionModule>();

            // As an IHostedService it is started and stopped by the generic host.
            builder.RegisterType<RequestService>()
                .As<IHostedService>();

            builder.RegisterType<HttpClientResultSender>();
            builder.RegisterType<IntermediateFileHttpClientResultSender>();

            // The choice is made at each resolution from AgentSettings.UseFileBuffer. Both
            // concrete senders are registered above so they can be resolved here.
            builder.Register(c =>
            {
                var agentSettings = c.Resolve<AgentSettings>();

                return agentSettings.UseFileBuffer
                    ? (IResultSender)c.Resolve<IntermediateFileHttpClientResultSender>()
                    : c.Resolve<HttpClientResultSender>();
            }).As<IResultSender>();

            builder.RegisterType<SignalRAgentRequestListener>()
                .As<IAgentRequestListener>();

            builder.RegisterType<SqlRequestHandler>()
                .Named<IRequestHandler>("sql");

            builder.RegisterType<FileRequestHandler>()
                .Named<IRequestHandler>("file");

            builder.RegisterType<InfoRequestHandler>()
                .Named<IRequestHandler>("info");

            builder.Register<Func<string, IRequestHandler>>(c =>
            {
                // The context passed to Register is only valid during that call, so a resolved
                // IComponentContext is captured for the lambda that runs later.
                var cc = c.Resolve<IComponentContext>();
                return named =>
                    cc.TryResolveNamed(named, typeof(IRequestHandler), out var handler)
                        ? (IRequestHandler)handler
                        : null;
            });

            builder.RegisterType<DbConnectionFactory>()
                .As<IDbConnectionFactory>();

            builder.RegisterType<CsvResponseWriter>()
                .Named<IDbResponseWriter>("csv");

            builder.Register<Func<string, IDbResponseWriter>>(c =>
            {
                var cc = c.Resolve<IComponentContext>();
                // Unlike the other lookups this uses ResolveNamed, which throws for an
                // unregistered name instead of returning null.
                return named => cc.ResolveNamed<IDbResponseWriter>(named);
            });

            builder.RegisterType<SqlReaderResultSender>()
                .Named<ISqlResultSender>(SqlReaderResultSender.ResultType);

            builder.RegisterType<SqlNonQueryResultSender>()
                .Named<ISqlResultSender>(SqlNonQueryResultSender.ResultType);

            builder.Register<Func<string, ISqlResultSender>>(c =>
            {
                var cc = c.Resolve<IComponentContext>();
                // A null or empty result type falls back to SqlReaderResultSender, so requests
                // without a type still resolve a sender.
                return named =>
                    cc.TryResolveNamed(string.IsNullOrEmpty(named) ? SqlReaderResultSender.ResultType : named, typeof(ISqlResultSender), out var handler)
                        ? (ISqlResultSender)handler
                        : null;
            });

            builder.RegisterType<FileExistResultSender>()
                .Named<IFileResultSender>(FileExistResultSender.ResultType);

            builder.RegisterType<FileListResultSender>()
                .Named<IFileResultSender>(FileListResultSender.ResultType);

            builder.RegisterType<FileReadResultSender>()
                .Named<IFileResultSender>(FileReadResultSender.ResultType);

            builder.RegisterType<DirectoryExistResultSender>()
                .Named<IFileResultSender>(DirectoryExistResultSender.ResultType);

            builder.Register<Func<string, IFileResultSender>>(c =>
            {
                var cc = c.Resolve<IComponentContext>();
                return named =>
                    cc.TryResolveNamed(named, typeof(IFileResultSender), out var handler)
                        ? (IFileResultSender)handler
                        : null;
            });

            builder.RegisterType<FilePermissionService>()
                .As<IFilePermissionService>();

            builder.RegisterType<DataSourceNameResultSender>()
                .Named<IInfoResultSender>(DataSourceNameResultSender.ResultType);

            builder.Register<Func<string, IInfoResultSender>>(c =>
            {
                var cc = c.Resolve<IComponentContext>();
                return named =>
                    cc.TryResolveNamed(named, typeof(IInfoResultSender), out var handler)
                        ? (IInfoResultSender)handler
                        : null;
            });

            // Each handler is keyed by its CompressionName, and the factory below finds them
            // through IIndex by the same keys.
            builder.RegisterType<NoCompressionHandler>().Named<ICompressionHandler>(NoCompressionHandler.CompressionName);
            builder.RegisterType<DeflateCompressionHandler>().Named<ICompressionHandler>(DeflateCompressionHandler.CompressionName);
            builder.RegisterType<GZipCompressionHandler>().Named<ICompressionHandler>(GZipCompressionHandler.CompressionName);
            builder.RegisterType<BrotliCompressionHandler>().Named<ICompressionHandler>(BrotliCompressionHandler.CompressionName);

            builder.Register(context => {
                var cc = context.Resolve<IComponentContext>();
                // The delegate runs on each call, so settings and the handler are resolved fresh
                // for each Accept-Encoding value.
                return new CompressionHandlerFactory(acceptEncoding => {
                    var settings = cc.Resolve<AgentSettings>();
                    var valueList = new QValueList(acceptEncoding);
                    var qValue = valueList.FindPreferred(settings.CompressionAlgorithms);

                    string name;
                    // Example: with br then gzip configured, FindPreferred finding nothing, and
                    // the header accepting *, the name becomes br.
                    if (qValue.IsEmpty)
                    {
                        // If nothing matches but the client accepts "*", the first configured
                        // algorithm is used. None configured gives no compression.
                        name = valueList.AcceptWildcard
                            ? settings.CompressionAlgorithms.FirstOrDefault() ?? string.Empty
                            : string.Empty;
                    }
                    else
                    {
                        name = qValue.Name;
                    }
                    
                    // The Func from the index builds a new handler, passing the configured
                    // compression level as the string argument to its constructor.
                    if (cc.Resolve<Autofac.Features.Indexed.IIndex<string, Func<string, ICompressionHandler>>>()
                        .TryGetValue(name, out var handlerBuilder))
                        return handlerBuilder(settings.CompressionLevel);

                    // A name with no registered handler, such as a configured algorithm this
                    // module does not register, fails here instead of falling back to no
                    // compression.
                    throw new Exception($"Content-Encoding of type {name} can not be handled.");
                });
            })
            .InstancePerDependency();
        }
    }
}

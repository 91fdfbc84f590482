/*
 * Registers each compression handler under its CompressionName, plus a factory that turns an
 * Accept-Encoding value into a handler. The factory asks the parsed header for its preferred
 * algorithm among those configured in AgentSettings, falls back when nothing matches, and then
 * resolves the handler registered under the chosen name.
 */
using System.Linq;
using Autofac;
using Autofac.Features.Indexed;

namespace Taxation.Gateway.Agent.RequestHandling.Compression
{
    public class CompressionModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<NoCompressionHandler>().Named<ICompressionHandler>(NoCompressionHandler.CompressionName);
            builder.RegisterType<DeflateCompressionHandler>().Named<ICompressionHandler>(DeflateCompressionHandler.CompressionName);
            builder.RegisterType<GZipCompressionHandler>().Named<ICompressionHandler>(GZipCompressionHandler.CompressionName);
            builder.RegisterType<BrotliCompressionHandler>().Named<ICompressionHandler>(BrotliCompressionHandler.CompressionName);

            builder.Register(context =>
            {
                // The context passed to the registration lambda cannot be used once that lambda
                // returns, so a lasting IComponentContext is resolved here for the factory to use
                // on each later call.
                var cc = context.Resolve<IComponentContext>();
                return new CompressionHandlerFactory(acceptEncoding =>
                {
                    var settings = cc.Resolve<AgentSettings>();
                    var qValueList = new QValueList(acceptEncoding);
                    QValue preferred = qValueList.FindPreferred(settings.CompressionAlgorithms);
                    string compressionType;
                    if (preferred.IsEmpty)
                    {
                        // With a wildcard and no match, the first configured algorithm is used;
                        // without a wildcard, the response goes uncompressed.
                        if (qValueList.AcceptWildcard)
                        {
                            compressionType = settings.CompressionAlgorithms.FirstOrDefault() ?? string.Empty;
                        }
                        else
                        {
                            compressionType = NoCompressionHandler.CompressionName;
                        }
                    }
                    else
                    {
                        compressionType = preferred.Name;
                    }

                    if (cc.Resolve<IIndex<string, ICompressionHandler>>().TryGetValue(compressionType, out var compressionHandler))
                    {
                        return compressionHandler;
                    }

                    // Reached when the chosen name has no registration, for example a configured
                    // algorithm other than the four names registered above.
                    throw new System.Exception(string.Format("Content-Encoding of type {0} can not be handled.", compressionType));
                });
            }).InstancePerDependency();
        }
    }
}

/*
 * Delegate type that chooses an ICompressionHandler for a request's Accept-Encoding value.
 */
namespace Taxation.Gateway.Agent.RequestHandling.Compression
{
    public delegate ICompressionHandler CompressionHandlerFactory(string acceptEncoding);
}

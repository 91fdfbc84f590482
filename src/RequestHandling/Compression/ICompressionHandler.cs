/*
 * A compression handler adjusts the outgoing header list and wraps an output stream in a
 * compressing one. It is disposable, so callers dispose it after use.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Taxation.Gateway.Agent.RequestHandling.Compression
{
    public interface ICompressionHandler : IDisposable
    {
        void AdjustHeaders(List<KeyValuePair<string, string?>> headers);

        Stream GetCompressedStream(Stream stream);
    }
}

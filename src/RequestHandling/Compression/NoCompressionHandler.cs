/*
 * Passes the stream through unchanged and adds no header. It is the handler chosen when the client
 * matches no configured algorithm and sends no wildcard.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Taxation.Gateway.Agent.RequestHandling.Compression
{
    public class NoCompressionHandler : ICompressionHandler, IDisposable
    {
        public const string CompressionName = "";

        public void AdjustHeaders(List<KeyValuePair<string, string?>> headers)
        {
            //NO OP
        }

        public Stream GetCompressedStream(Stream encodedStream)
        {
            return encodedStream;
        }

        public void Dispose()
        {
            // NO OP
        }
    }
}

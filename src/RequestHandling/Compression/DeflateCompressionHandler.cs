/*
 * Wraps an outgoing stream in a deflate compressor at the configured CompressionLevel and adds the
 * matching Content-Encoding header.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace Taxation.Gateway.Agent.RequestHandling.Compression
{
    /// <summary>
    /// Unknown level names and numbers fall back to Fastest. Parsing is case-sensitive, so
    /// "optimal" also gives Fastest.
    /// </summary>
    public class DeflateCompressionHandler : ICompressionHandler, IDisposable
    {
        public const string CompressionName = "deflate";
        private readonly string compressionLevel;
        /// <summary>
        /// Holds the compressor from the latest call so that Dispose can finish it.
        /// </summary>
        private Stream? stream;

        public DeflateCompressionHandler(AgentSettings settings)
        {
            compressionLevel = settings.CompressionLevel;
        }

        public void AdjustHeaders(List<KeyValuePair<string, string?>> headers)
        {
            headers.Add(new KeyValuePair<string, string?>("Content-Encoding", CompressionName));
        }

        public Stream GetCompressedStream(Stream stream)
        {
            if (!Enum.TryParse(compressionLevel, out CompressionLevel level) || !Enum.IsDefined(level))
            {
                level = CompressionLevel.Fastest;
            }
            // leaveOpen is true, so disposing this handler writes the final compressed block
            // without closing the caller's stream; that stream holds complete deflate data only
            // after Dispose.
            this.stream = new DeflateStream(stream, level, true);
            return this.stream;
        }

        public void Dispose()
        {
            stream?.Dispose();
        }
    }
}

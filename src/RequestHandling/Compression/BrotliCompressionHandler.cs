/*
 * Wraps an outgoing stream in a Brotli compressor and adds the matching Content-Encoding header.
 * The configured level becomes a Brotli quality when the stream is created, and Dispose closes the
 * compressor from the last call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace Taxation.Gateway.Agent.RequestHandling.Compression
{
    public class BrotliCompressionHandler : ICompressionHandler, IDisposable
    {
        public const string CompressionName = "br";
        private readonly string compressionLevel;
        /// <summary>
        /// Kept so that Dispose can close the compressor created by the latest GetCompressedStream
        /// call.
        /// </summary>
        private Brotli.BrotliStream? stream;

        public BrotliCompressionHandler(AgentSettings settings)
        {
            compressionLevel = settings.CompressionLevel;
        }

        public void AdjustHeaders(List<KeyValuePair<string, string?>> headers)
        {
            headers.Add(new KeyValuePair<string, string?>("Content-Encoding", CompressionName));
        }

        public Stream GetCompressedStream(Stream stream)
        {
            this.stream = new Brotli.BrotliStream(stream, CompressionMode.Compress, true);
            // A plain unsigned number is passed straight through as the quality, so "5" gives
            // quality 5; only other text is read as a CompressionLevel name.
            if (uint.TryParse(compressionLevel, out uint quality))
            {
                this.stream.SetQuality(quality);
            }
            else
            {
                if (!Enum.TryParse(compressionLevel, out CompressionLevel level))
                {
                    level = CompressionLevel.Fastest;
                }
                // A parsed level with no case here, such as "-1" (which fails the unsigned parse
                // but parses as an enum number), sets no quality at all.
                switch (level)
                {
                    case CompressionLevel.Fastest:
                        this.stream.SetQuality(1);
                        break;
                    case CompressionLevel.Optimal:
                        this.stream.SetQuality(11);
                        break;
                    case CompressionLevel.NoCompression:
                        this.stream.SetQuality(0);
                        break;
                }
            }
            return this.stream;
        }

        public void Dispose()
        {
            stream?.Dispose();
        }
    }
}

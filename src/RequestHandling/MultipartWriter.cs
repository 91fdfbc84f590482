/*
 * Serializes parts into a multipart/form-data body on a stream. The caller's callback receives a
 * SendPart and invokes it once per part. Each call writes the delimiter and headers in ISO-8859-1,
 * then lets the caller write the body as UTF-8 text through the compression handler chosen from
 * Accept-Encoding. Two parts come out as --B, headers, blank line, body, CRLF --B, headers, blank
 * line, body, CRLF --B--.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Taxation.Gateway.Agent.RequestHandling
{
    using Compression;

    public class MultipartWriter
    {
        private readonly Func<SendPart, Task> writeResult;

        private const string CrLf = "\r\n";

        // Default HTTP encoding is ISO-8859-1.
        private static readonly Encoding DefaultHttpEncoding = Encoding.GetEncoding("iso-8859-1");
        private readonly ICompressionHandler compressionHandler;

        public string Boundary { get; }

        public MultipartWriter(Func<SendPart, Task> writeResult, string acceptEncoding, CompressionHandlerFactory compressionHandlerFactory)
        {
            this.writeResult = writeResult;

            compressionHandler = compressionHandlerFactory.Invoke(acceptEncoding);

            // Taken from the current clock ticks in hex, so the boundary varies between writers.
            Boundary = $"-----------------------------------{DateTime.Now.Ticks:x}";
        }

        public async Task WriteParts(Stream stream)
        {
            var scratch = new StringBuilder();
            // Counts parts across callback calls. The first delimiter is written before the
            // callback runs, and later parts write their own in WriteHeaders.
            var partNr = 0;

            await EncodeStringToStreamAsync(stream, $"--{Boundary}{CrLf}")
                .ConfigureAwait(false);

            await writeResult(new SendPart(async (partName, contentType, headerValues, writeResult) =>
            {
                partNr++;

                var headers = headerValues == null
                    ? new List<KeyValuePair<string, string>>()
                    : headerValues.ToList();

                // The list handed to the handler is the one written out, so any change it makes
                // appears in the part headers.
                compressionHandler.AdjustHeaders(headers);

                await WriteHeaders(stream, partName, contentType, scratch, headers, partNr);

                // UTF-8 without a byte order mark, throwing on invalid characters instead of
                // substituting them.
                var encoding = new UTF8Encoding(false, true);
                using var compressor = compressionHandler;
                // leaveOpen keeps the shared output stream usable for the next delimiter after
                // this writer is disposed.
                using var streamWriter = new StreamWriter(compressor.GetCompressedStream(stream), encoding, bufferSize: 1024, leaveOpen: true);
                await writeResult(streamWriter);

                // Flushed before the using declarations dispose the writer and then the
                // compressor, in reverse order of declaration.
                await streamWriter.FlushAsync();
            }));

            await EncodeStringToStreamAsync(stream, $"{CrLf}--{Boundary}--{CrLf}")
                .ConfigureAwait(false);
        }

        private static ValueTask EncodeStringToStreamAsync(Stream stream, string input)
        {
            var bytes = DefaultHttpEncoding.GetBytes(input);
            return stream.WriteAsync(bytes);
        }

        private async Task WriteHeaders(
            Stream stream,
            string name,
            string contentType,
            StringBuilder scratch,
            IEnumerable<KeyValuePair<string, string>> headerValues,
            int partNr)
        {
            if (partNr > 1)
            {
                await EncodeStringToStreamAsync(stream, $"{CrLf}--{Boundary}{CrLf}")
                    .ConfigureAwait(false);
            }

            await EncodeStringToStreamAsync(stream, $"content-disposition: form-data; name=\"{name}\"{CrLf}")
                .ConfigureAwait(false);

            await EncodeStringToStreamAsync(stream, $"content-type: {contentType}{CrLf}")
                .ConfigureAwait(false);

            // The builder is shared between parts, so it is cleared before this part's extra
            // headers are collected.
            scratch.Clear();
            foreach (var kvp in headerValues ?? Enumerable.Empty<KeyValuePair<string, string>>())
            {
                scratch.Append(kvp.Key);
                scratch.Append(": ");
                scratch.Append(kvp.Value);
                scratch.Append(CrLf);
            }

            // This empty line ends the header block, and the body follows directly.
            scratch.Append(CrLf);

            await EncodeStringToStreamAsync(stream, scratch.ToString())
                .ConfigureAwait(false);
        }
    }
}

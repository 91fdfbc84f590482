// Stand-in for the gateway server, for development and tests only.
// Takes apart a result the agent posted (multipart/form-data, each part maybe gzip/deflate/br encoded).

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Primitives;
using Microsoft.Net.Http.Headers;

namespace Gateway
{
    /// <summary>
    /// Splits a posted result into parts. A body that is not multipart/form-data with a boundary
    /// becomes one part. Otherwise each section is kept with its form-data name and its
    /// Content-Encoding. Each part is decompressed for gzip, deflate or br, and kept raw with an
    /// error text when decoding fails. Its body is always given as UTF-8 text, and also as Base64
    /// when the content type is not text-like.
    /// </summary>
    public class ResultPart
    {
        public string Name { get; set; }

        public string ContentType { get; set; }

        public string ContentEncoding { get; set; }

        // Byte count as received, i.e. before decoding.
        public long Size { get; set; }

        public long DecodedSize { get; set; }

        public string Body { get; set; }

        // Only for content that is not text.
        public string BodyBase64 { get; set; }

        public string Error { get; set; }
    }

    public static class ResultDecoder
    {
        public static async Task<List<ResultPart>> DecodeAsync(ReceivedResult result)
        {
            List<ResultPart> parts = new List<ResultPart>();

            if (!MediaTypeHeaderValue.TryParse(result.ContentType, out MediaTypeHeaderValue mediaType)
                || !mediaType.MediaType.Equals("multipart/form-data", StringComparison.OrdinalIgnoreCase)
                || StringSegment.IsNullOrEmpty(mediaType.Boundary))
            {
                // Not multipart: show the whole body as one part.
                parts.Add(Decode("(body)", result.ContentType, null, result.Body));
                return parts;
            }

            string boundary = HeaderUtilities.RemoveQuotes(mediaType.Boundary).Value;
            MultipartReader reader = new MultipartReader(boundary, new MemoryStream(result.Body))
            {
                BodyLengthLimit = null,
            };

            MultipartSection section;
            while ((section = await reader.ReadNextSectionAsync()) != null)
            {
                string name = null;
                if (ContentDispositionHeaderValue.TryParse(section.ContentDisposition, out ContentDispositionHeaderValue disposition))
                {
                    name = HeaderUtilities.RemoveQuotes(disposition.Name).Value;
                }

                string contentEncoding = section.Headers?
                    .Where(header => header.Key.Equals(HeaderNames.ContentEncoding, StringComparison.OrdinalIgnoreCase))
                    .Select(header => header.Value.ToString())
                    .FirstOrDefault();

                MemoryStream body = new MemoryStream();
                await section.Body.CopyToAsync(body);
                parts.Add(Decode(name, section.ContentType, contentEncoding, body.ToArray()));
            }

            return parts;
        }

        private static ResultPart Decode(string name, string contentType, string contentEncoding, byte[] body)
        {
            ResultPart part = new ResultPart
            {
                Name = name,
                ContentType = contentType,
                ContentEncoding = contentEncoding,
                Size = body.LongLength,
            };

            byte[] decoded;
            try
            {
                decoded = Decompress(contentEncoding, body);
            }
            catch (Exception exception) when (exception is InvalidDataException || exception is NotSupportedException || exception is IOException)
            {
                part.Error = $"could not decode '{contentEncoding}': {exception.Message}";
                decoded = body;
            }

            part.DecodedSize = decoded.LongLength;
            part.Body = Encoding.UTF8.GetString(decoded);
            if (!IsText(contentType))
            {
                part.BodyBase64 = Convert.ToBase64String(decoded);
            }

            return part;
        }

        private static byte[] Decompress(string contentEncoding, byte[] body)
        {
            string encoding = contentEncoding?.Trim().ToLowerInvariant();
            if (string.IsNullOrEmpty(encoding) || encoding == "identity")
            {
                return body;
            }

            using MemoryStream input = new MemoryStream(body);
            using Stream decompressor = encoding switch
            {
                "gzip" => new GZipStream(input, CompressionMode.Decompress),
                "deflate" => new DeflateStream(input, CompressionMode.Decompress),
                "br" => new BrotliStream(input, CompressionMode.Decompress),
                _ => throw new NotSupportedException("unknown encoding"),
            };
            using MemoryStream output = new MemoryStream();
            decompressor.CopyTo(output);
            return output.ToArray();
        }

        private static bool IsText(string contentType)
        {
            if (string.IsNullOrEmpty(contentType))
            {
                return true;
            }

            string type = contentType.ToLowerInvariant();
            return type.StartsWith("text/") || type.Contains("json") || type.Contains("xml") || type.Contains("csv");
        }
    }
}

/*
 * Posts a multipart/form-data body to a caller-given URL through the HttpClient named
 * "responseClient". A MultipartWriter, built from the caller's writeResult callback, the
 * accept-encoding value and the compression factory, produces the parts. Its WriteParts method is
 * passed to PushStreamContent, so parts are written by the writer while the post runs. Caller
 * headers are added to that content, and a non-success status is raised as an exception.
 */
using System.Net.Http;
using System.Threading;
using Taxation.Gateway.Agent.RequestHandling.Compression;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Taxation.Gateway.Agent.RequestHandling
{
    public class HttpClientResultSender : IResultSender
    {
        private readonly IHttpClientFactory httpClientFactory;
        private readonly CompressionHandlerFactory compressionHandlerFactory;

        public HttpClientResultSender(IHttpClientFactory httpClientFactory, CompressionHandlerFactory compressionHandlerFactory)
        {
            this.httpClientFactory = httpClientFactory;
            this.compressionHandlerFactory = compressionHandlerFactory;
        }
        public async Task SendResult(CancellationToken cancellationToken, string url, string acceptEncoding, IEnumerable<KeyValuePair<string,string>> headerValues, System.Func<SendPart, Task> writeResult)
        {
            var client = httpClientFactory.CreateClient("responseClient");
            var multipartWriter = new MultipartWriter(writeResult, acceptEncoding, compressionHandlerFactory);
            // The content-type boundary is read from the same writer that separates the parts, so
            // the two always match.
            using var content = new PushStreamContent(multipartWriter.WriteParts, $"multipart/form-data; boundary=\"{multipartWriter.Boundary}\"");

            // A null headerValues is treated as no extra headers.
            foreach (var header in headerValues ?? Enumerable.Empty<KeyValuePair<string, string>>())
            {
                // Headers go on the content, not on the request message.
                content.Headers.Add(header.Key, header.Value);
            }

            using var postResult = await client.PostAsync(url, content, cancellationToken).ConfigureAwait(false);
            // Throws HttpRequestException on a non-2xx status; the using declaration disposes the
            // response either way.
            postResult.EnsureSuccessStatusCode();

        }
    }
}

/*
 * HttpContent whose body is produced by a callback writing straight into the request stream when
 * HttpClient sends it. Because it reports no length, no Content-Length header is set and
 * HttpClient sends the body chunked.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace Taxation.Gateway.Agent.RequestHandling
{
    public class PushStreamContent : HttpContent
    {
        private readonly Func<Stream, Task> pushAction;

        public PushStreamContent(Func<Stream, Task> pushAction, string contentType)
        {
            this.pushAction = pushAction;
            Headers.ContentType = MediaTypeHeaderValue.Parse(contentType);
        }

        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext context)
        {
            await pushAction(stream);
        }

        protected override bool TryComputeLength(out long length)
        {
            length = -1;
            return false;
        }
    }
}

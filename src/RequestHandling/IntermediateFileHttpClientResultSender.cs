/*
 * Uploads a multipart result in two phases. First, the caller's parts are written through
 * MultipartWriter into a temporary file. Then that file is POSTed to the given URL with HttpClient
 * under a retry policy. Each attempt reopens the file and streams it from the start, so a failed
 * upload can be repeated with the same body, which a one-shot writer callback could not provide.
 * The boundary returned by the writing phase goes into the request's Content-Type so the server
 * can split the parts, and the temporary file is deleted whether the send succeeds, fails or is
 * cancelled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Polly;
using Polly.Retry;
using Serilog;

namespace Taxation.Gateway.Agent.RequestHandling
{
    using System.IO.Abstractions;
    using Compression;

    /// <summary>
    /// Send result by writing to an intermediate file and then serve the file
    /// using the HttpClient.
    /// </summary>
    public class IntermediateFileHttpClientResultSender : IResultSender
    {
        private readonly IHttpClientFactory httpClientFactory;
        private readonly IFileSystem fileSystem;
        private readonly CompressionHandlerFactory compressionHandlerFactory;
        /// <summary>
        /// Built once per instance and shared by all uploads. It retries without limit, waiting 1 s
        /// after the first failure, 2 s after the second and 10 s from the tenth on, so only a 2xx
        /// response or cancellation ends it.
        /// </summary>
        private readonly AsyncRetryPolicy<HttpResult> retryPolicy;

        /// <summary>
        /// Small snapshot of a response that outlives the disposed HttpResponseMessage, giving the
        /// retry policy something to test and log.
        /// </summary>
        private class HttpResult
        {
            public HttpResult(HttpStatusCode statusCode, Uri uri)
            {
                StatusCode = statusCode;
                Uri = uri;
            }

            /// <summary>
            /// Treats the whole 2xx range as success: 204 passes, while 302 or 500 counts as
            /// failure and leads to another attempt.
            /// </summary>
            public bool IsSuccessStatusCode => StatusCode >= HttpStatusCode.OK && StatusCode <= (HttpStatusCode)299;
            public HttpStatusCode StatusCode { get; }
            public Uri Uri { get; }
        }

        public IntermediateFileHttpClientResultSender(
            IHttpClientFactory httpClientFactory,
            IFileSystem fileSystem,
            CompressionHandlerFactory compressionHandlerFactory)
        {
            this.httpClientFactory = httpClientFactory;
            this.fileSystem = fileSystem;
            this.compressionHandlerFactory = compressionHandlerFactory;

            retryPolicy = Policy
                .HandleResult<HttpResult>(result => !result.IsSuccessStatusCode)
                .Or<Exception>()
                .WaitAndRetryForeverAsync(retryAttempt => TimeSpan.FromSeconds(Math.Min(retryAttempt, 10)),
                    (result, _) =>
                    {
                        // Polly fills either Exception or Result. On an exception Result is null,
                        // so the URL logs as empty.
                        if (result.Exception != null)
                        {
                            Log.Information(
                                "Unable to upload completed result to '{url}' due to exception. Message: {ExceptionMessage}. Retrying...",
                                result.Result?.Uri,
                                result.Exception.Message);
                            Log.Verbose("Exception: {Exception}.", result.Exception.ToString());
                        }
                        else
                        {
                            Log.Information(
                                "Unable to upload completed result to '{url}' due to non-successful server response. Status code: {StatusCode}. Retrying...",
                                result.Result?.Uri,
                                result.Result?.StatusCode);
                            if (result.Result != null) Log.Verbose("Response: {Response}.", result.Result.ToString());
                        }
                    });
        }

        public async Task SendResult(
            CancellationToken cancellationToken,
            string url,
            string acceptEncoding,
            IEnumerable<KeyValuePair<string, string>> headerValues,
            Func<SendPart, Task> writeResult)
        {
            // GetTempFileName creates an empty file, so the later OpenOrCreate opens it without
            // leaving stale bytes.
            var tempFilePath = fileSystem.Path.GetTempFileName();

            try
            {
                var multipartBoundary =
                    await WriteToFile(writeResult, tempFilePath, acceptEncoding);

                await SendToServer(cancellationToken, url, headerValues, tempFilePath, multipartBoundary);
            }
            finally
            {
                // Runs even when writing or the upload throws, so the file is also removed after
                // failed or cancelled sends.
                fileSystem.File.Delete(tempFilePath);
            }
        }

        private async Task<string> WriteToFile(
            Func<SendPart, Task> writeResult,
            string tempFilePath,
            string acceptEncoding)
        {
            var partsWriter = new MultipartWriter(writeResult, acceptEncoding, compressionHandlerFactory);
            // The file stream is disposed before returning, which flushes and closes it before
            // SendToServer opens it for reading.
            using (var fileStream = fileSystem.File.Open(tempFilePath, FileMode.OpenOrCreate))
            {
                Log.Information("Using file {FilePath} to write temporary data", tempFilePath);
                await partsWriter.WriteParts(fileStream);
            }

            return partsWriter.Boundary;
        }

        private async Task SendToServer(
            CancellationToken cancellationToken,
            string url,
            IEnumerable<KeyValuePair<string, string>> headerValues,
            string tempFilePath,
            string multipartBoundary)
        {
            try
            {
                // Each attempt builds a new client and new content, and the content reads the file
                // again from its start, so every retry sends the complete body.
                var result = await retryPolicy.ExecuteAsync(async ct =>
                {
                    using var http = httpClientFactory.CreateClient("responseClient");

                    using var content = new PushStreamContent(
                        async webStream =>
                        {
                            // Opened inside the push callback, so the file is only read while this
                            // attempt's body is being serialized.
                            using var fileStream = fileSystem.File.OpenRead(tempFilePath);
                            await fileStream.CopyToAsync(webStream, ct);
                            await webStream.FlushAsync(ct);
                        },
                        $"multipart/form-data; boundary=\"{multipartBoundary}\"");

                    // Null header values count as none. The headers go on the content object,
                    // which is rebuilt per attempt, so they are added again on every retry.
                    foreach (var kvp in headerValues ?? Enumerable.Empty<KeyValuePair<string, string>>())
                    {
                        content.Headers.Add(kvp.Key, kvp.Value);
                    }

                    using var res = await http.PostAsync(url, content, ct).ConfigureAwait(false);
                    return new HttpResult(res.StatusCode, res.RequestMessage?.RequestUri);
                }, cancellationToken);

                if (result.IsSuccessStatusCode)
                {
                    Log.Verbose("Successfully uploaded result to '{url}'.", url);
                }
                else
                {
                    Log.Error(
                        "Unable to upload completed result to '{url}' due to non-successful server response. Status code: {StatusCode}. Giving up...",
                        url,
                        result.StatusCode);
                }
            }
            catch (Exception e)
            {
                Log.Error(e,
                    "Unable to upload completed result to '{url}' due to non-successful server response. Error: {Message}. Giving up...",
                    url,
                    e.Message);

                // Rethrown after logging so the caller sees the failure, including cancellation
                // through the token.
                throw;
            }
        }
    }
}

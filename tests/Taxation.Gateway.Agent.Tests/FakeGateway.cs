/*
 * Runs a small real HTTP server on a free loopback port for the agent's tests to call. A result
 * post is buffered, split into its multipart sections, and each section is decompressed according
 * to its Content-Encoding. The parts reach the test through a per-id TaskCompletionSource, so
 * WaitFor works whether it is called before or after the post arrives. The data source endpoints
 * keep pairing keys in Keys, which tests may also edit directly. The constructor blocks until the
 * server has started and reads BaseUrl from the bound address.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Net.Http.Headers;

namespace Taxation.Gateway.Agent.Tests
{
    /// <summary>
    /// Body holds a part's text after decompression; ContentEncoding holds the header as sent, or
    /// null if it was absent.
    /// </summary>
    public record Part(string Name, string ContentType, string ContentEncoding, string Body);

    /// <summary>
    /// The gateway's side for the agent's tests: takes the result posts at /results/{id} and
    /// decodes their parts (a post whose body breaks off is dropped, as the agent then posts its
    /// error), and answers the data source API with keys kept in memory.
    /// </summary>
    public sealed class FakeGateway : IAsyncDisposable
    {
        private readonly WebApplication app;
        /// <summary>
        /// Both the poster and the waiter get the source for an id through Result, so they share
        /// one source whichever of them comes first.
        /// </summary>
        private readonly ConcurrentDictionary<string, TaskCompletionSource<List<Part>>> results = new ConcurrentDictionary<string, TaskCompletionSource<List<Part>>>();

        public FakeGateway()
        {
            // Port 0 lets the operating system pick a free port; the actual address is read once
            // the server has started.
            this.app = WebApplication.Create(new[] { "--urls", "http://127.0.0.1:0" });
            this.app.MapPost("/results/{id}", async (string id, HttpRequest request) =>
            {
                var body = new MemoryStream();
                try
                {
                    // The whole body is read before any parsing. A post that breaks off partway
                    // gets a 400 and leaves the id's result unset, so a later complete post for
                    // the same id can still fill it.
                    await request.Body.CopyToAsync(body);
                }
                catch (Exception)
                {
                    return Results.BadRequest();
                }
                body.Position = 0;
                // The boundary comes from the Content-Type header, with surrounding quotes removed
                // if the boundary was quoted.
                var boundary = HeaderUtilities.RemoveQuotes(MediaTypeHeaderValue.Parse(request.ContentType).Boundary).Value;
                var reader = new MultipartReader(boundary, body);
                var parts = new List<Part>();
                for (var section = await reader.ReadNextSectionAsync(); section != null; section = await reader.ReadNextSectionAsync())
                {
                    // A part with no Content-Encoding gets null here and falls to the default arm
                    // below.
                    string encoding = section.Headers.TryGetValue("Content-Encoding", out var value) ? value.ToString() : null;
                    // For example, a part sent with gzip is read through a GZipStream. Any value
                    // not listed, such as identity, is read as it stands.
                    Stream decoded = encoding switch
                    {
                        "gzip" => new GZipStream(section.Body, CompressionMode.Decompress),
                        "deflate" => new DeflateStream(section.Body, CompressionMode.Decompress),
                        "br" => new BrotliStream(section.Body, CompressionMode.Decompress),
                        _ => section.Body
                    };
                    // The part's name comes from Content-Disposition with its quotes trimmed, so
                    // name="result" gives result.
                    string name = ContentDispositionHeaderValue.Parse(section.ContentDisposition).Name.Value.Trim('"');
                    // StreamReader reads the decoded bytes as UTF-8 unless a byte order mark says
                    // otherwise.
                    parts.Add(new Part(name, section.ContentType, encoding, await new StreamReader(decoded).ReadToEndAsync()));
                }
                // Only the first complete post for an id counts; TrySetResult ignores any later
                // ones.
                this.Result(id).TrySetResult(parts);
                return Results.Ok();
            });
            this.app.MapPost("/api/agents/{agentId}/datasources", () =>
            {
                // The agentId route value is not checked. The new key is recorded and returned as
                // a JSON string.
                Guid key = Guid.NewGuid();
                this.Keys[key] = true;
                return Results.Json(key);
            });
            // Deleting answers 200 for a known key and 404 otherwise, and removes the key.
            this.app.MapDelete("/api/agents/{agentId}/datasources/{key}", (Guid key) => this.Keys.TryRemove(key, out _) ? Results.Ok() : Results.NotFound());
            // Status is only ever "NotPaired" for a known key, or 404.
            this.app.MapGet("/api/agents/{agentId}/datasources/{key}/status", (Guid key) => this.Keys.ContainsKey(key) ? Results.Json("NotPaired") : Results.NotFound());
            this.app.StartAsync().GetAwaiter().GetResult();
            this.BaseUrl = this.app.Services.GetService(typeof(IServer)) is IServer server
                ? server.Features.Get<IServerAddressesFeature>().Addresses.First() + "/"
                : throw new InvalidOperationException();
        }

        public string BaseUrl { get; }

        public string Url => this.BaseUrl + "results/";

        public ConcurrentDictionary<Guid, bool> Keys { get; } = new ConcurrentDictionary<Guid, bool>();

        public Task<List<Part>> WaitFor(string id)
        {
            // If no post completes within 30 seconds, the task fails with a TimeoutException.
            return this.Result(id).Task.WaitAsync(TimeSpan.FromSeconds(30));
        }

        public ValueTask DisposeAsync()
        {
            return this.app.DisposeAsync();
        }

        private TaskCompletionSource<List<Part>> Result(string id)
        {
            // RunContinuationsAsynchronously keeps the test's awaiting code from running inline on
            // the request thread that calls TrySetResult.
            return this.results.GetOrAdd(id, _ => new TaskCompletionSource<List<Part>>(TaskCreationOptions.RunContinuationsAsynchronously));
        }
    }
}

/*
 * Drives the agent end to end. A request is built with a fresh id, a correlation id and a post URL
 * on the fake gateway, then handed to the agent's listener, and the test waits on the gateway for
 * the parts posted back under that id. One fixture is shared by the whole test class. It holds the
 * agent, the gateway, a temporary folder with a.txt ("hello") and an empty sub folder, and a data
 * source allowed to use that folder and /dev. The tests cover file, info and unknown requests, the
 * choice of compression from Accept-Encoding, cancellation checked through existence questions,
 * and the file-buffered sender.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Taxation.Gateway.Agent.DataSources;
using Taxation.Gateway.Agent.RequestHandling;
using Xunit;

namespace Taxation.Gateway.Agent.Tests
{
    /// <summary>
    /// Built once by xUnit for the test class and disposed after its last test. The file tests
    /// expect the listing to be exactly a.txt and sub, so adding entries to the folder here changes
    /// what they assert.
    /// </summary>
    public sealed class RequestJobFixture : IAsyncDisposable
    {
        public RequestJobFixture()
        {
            this.Folder = Directory.CreateTempSubdirectory("agent-files-").FullName;
            File.WriteAllText(Path.Join(this.Folder, "a.txt"), "hello");
            Directory.CreateDirectory(Path.Join(this.Folder, "sub"));
            // /dev is allowed as well so the cancellation test can read /dev/zero, a read that
            // never ends on its own.
            this.DataSource = AddDataSource(this.Agent, this.Folder, "/dev");
        }

        public AgentFactory Agent { get; } = new AgentFactory();

        public FakeGateway Gateway { get; } = new FakeGateway();

        public string Folder { get; }

        public DataSource DataSource { get; }

        /// <summary>
        /// Registers a file data source with the given agent under a new pairing key, which
        /// requests then name as their DataSourceId. The paths become the allowed places for its
        /// file requests.
        /// </summary>
        public static DataSource AddDataSource(AgentFactory agent, params string[] paths)
        {
            var dataSource = new DataSource
            {
                PairingKey = Guid.NewGuid(),
                Name = "files " + Guid.NewGuid(),
                Host = "localhost,14330",
                DefaultDatabase = "test",
                FileAccess = new DataSources.FileAccess { Paths = paths.ToList() }
            };
            agent.Resolve<IDataSourceService>().AddDataSource(dataSource);
            return dataSource;
        }

        /// <summary>
        /// RequestReceived is awaited first, and only then does the wait on the gateway begin. The
        /// wait is keyed by the request id, which also ends the post URL.
        /// </summary>
        public static async Task<List<Part>> Send(AgentFactory agent, FakeGateway gateway, string type, object instructions, Guid dataSourceId, string acceptEncoding = null)
        {
            Request request = NewRequest(gateway, type, instructions, dataSourceId, acceptEncoding);
            await agent.Listener.RequestReceived(request);
            return await gateway.WaitFor(request.Id);
        }

        public static Request NewRequest(FakeGateway gateway, string type, object instructions, Guid dataSourceId, string acceptEncoding = null)
        {
            // A fresh id per request keeps the results of different tests and theory cases apart,
            // since WaitFor finds them by id.
            string id = Guid.NewGuid().ToString();
            // Instructions travel as the JSON text of whatever object the test passes, e.g. new {
            // ExecutionType = "read", Path = ... }.
            return new Request
            {
                Id = id,
                Type = type,
                DataSourceId = dataSourceId,
                CorrelationId = "c-" + id,
                ResponsePostUrl = gateway.Url + id,
                AcceptEncoding = acceptEncoding,
                Instructions = JsonConvert.SerializeObject(instructions)
            };
        }

        /// <summary>
        /// The temporary folder is deleted with its contents only after the gateway and the agent
        /// are disposed.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            await this.Gateway.DisposeAsync();
            await this.Agent.DisposeAsync();
            Directory.Delete(this.Folder, true);
        }
    }

    /// <summary>
    /// All tests here share one RequestJobFixture, so its agent, gateway and data source carry over
    /// from test to test.
    /// </summary>
    public class RequestJobTests : IClassFixture<RequestJobFixture>
    {
        private readonly RequestJobFixture fixture;

        public RequestJobTests(RequestJobFixture fixture)
        {
            this.fixture = fixture;
        }

        private Task<List<Part>> Send(string type, object instructions, string acceptEncoding = null, Guid? dataSourceId = null)
        {
            // Without a dataSourceId the fixture's own data source is used, through its pairing
            // key.
            return RequestJobFixture.Send(this.fixture.Agent, this.fixture.Gateway, type, instructions, dataSourceId ?? this.fixture.DataSource.PairingKey, acceptEncoding);
        }

        [Fact]
        public async Task FileRequestsAnswerInsideAllowedPathsAndRefuseOthers()
        {
            string folder = this.fixture.Folder;

            Part exists = Assert.Single(await this.Send("file", new { ExecutionType = "fileExist", Path = Path.Join(folder, "a.txt") }));
            Assert.Equal(("fileExist", "True"), (exists.Name, exists.Body));
            Part missing = Assert.Single(await this.Send("file", new { ExecutionType = "fileExist", Path = Path.Join(folder, "b.txt") }));
            Assert.Equal("False", missing.Body);
            Part directory = Assert.Single(await this.Send("file", new { ExecutionType = "directoryExist", Path = Path.Join(folder, "sub") }));
            Assert.Equal(("directoryExist", "True"), (directory.Name, directory.Body));

            Part list = Assert.Single(await this.Send("file", new { ExecutionType = "list", Path = folder }));
            Assert.Equal(("directoryList", "application/json"), (list.Name, list.ContentType));
            JObject listed = JObject.Parse(list.Body);
            // Only names come back, not full paths: the file a.txt and the directory sub.
            Assert.Equal(new[] { "a.txt" }, listed["Files"].ToObject<string[]>());
            Assert.Equal(new[] { "sub" }, listed["Directories"].ToObject<string[]>());

            Part read = Assert.Single(await this.Send("file", new { ExecutionType = "read", Path = Path.Join(folder, "a.txt") }));
            Assert.Equal(("file", "application/octet-stream", "hello"), (read.Name, read.ContentType, read.Body));

            // /etc/hostname lies outside both allowed paths, so the answer is an error part
            // instead of the file.
            Part refused = Assert.Single(await this.Send("file", new { ExecutionType = "read", Path = "/etc/hostname" }));
            Assert.Equal("error", refused.Name);
            Assert.Contains("not allowed", refused.Body);
            // folder + "x/a.txt" begins with the allowed folder's text but lies in another
            // directory. The test expects an error, so a bare string prefix of an allowed path is
            // not accepted.
            Part sibling = Assert.Single(await this.Send("file", new { ExecutionType = "fileExist", Path = folder + "x/a.txt" }));
            Assert.Equal("error", sibling.Name);
            // At least one acknowledgement recorded by the listener must carry a correlation id.
            Assert.Contains(this.fixture.Agent.Listener.Acks, ack => ack.CorrelationId != null);
        }

        [Fact]
        public async Task InfoRequestSendsTheDataSourceName()
        {
            Part part = Assert.Single(await this.Send("info", new { ExecutionType = "dataSourceName" }));
            Assert.Equal(("dataSourceName", "text/plain", this.fixture.DataSource.Name), (part.Name, part.ContentType, part.Body));
        }

        [Fact]
        public async Task UnknownTypeDataSourceOrExecutionTypeAnswersWithAnError()
        {
            Part type = Assert.Single(await this.Send("mail", new { ExecutionType = "dataSourceName" }));
            Assert.Equal(("error", "Unknown request type: mail"), (type.Name, type.Body));
            Guid unknownKey = Guid.NewGuid();
            // A pairing key no data source has; the error text must name it.
            Part dataSource = Assert.Single(await this.Send("info", new { ExecutionType = "dataSourceName" }, dataSourceId: unknownKey));
            Assert.Equal("error", dataSource.Name);
            Assert.Contains(unknownKey.ToString(), dataSource.Body);
            Part execution = Assert.Single(await this.Send("file", new { ExecutionType = "delete", Path = this.fixture.Folder }));
            Assert.Equal(("error", "Unknown File execution type: delete"), (execution.Name, execution.Body));
        }

        /// <summary>
        /// Worked cases: "*" picks gzip; "gzip;q=0, deflate;q=0.5, br;q=0.8" picks br, the highest
        /// q of those allowed; "gzip;q=0, *;q=0" refuses everything, so nothing is compressed, as
        /// with identity or no header.
        /// </summary>
        [Theory]
        [InlineData("gzip", "gzip")]
        [InlineData("deflate", "deflate")]
        [InlineData("br", "br")]
        [InlineData("identity", null)]
        [InlineData(null, null)]
        [InlineData("*", "gzip")]
        [InlineData("gzip;q=0, deflate;q=0.5, br;q=0.8", "br")]
        [InlineData("gzip;q=0, *;q=0", null)]
        public async Task CompressionFollowsAcceptEncoding(string? acceptEncoding, string? expected)
        {
            Part part = Assert.Single(await this.Send("file", new { ExecutionType = "read", Path = Path.Join(this.fixture.Folder, "a.txt") }, acceptEncoding));
            // The body is "hello" in every case, so the part must come back decoded whatever
            // encoding was used.
            Assert.Equal((expected, "hello"), (part.ContentEncoding, part.Body));
        }

        [Fact]
        public async Task CancellationStopsARunningRequestThatExistsUntilItEnds()
        {
            var agent = this.fixture.Agent;
            Request request = RequestJobFixture.NewRequest(this.fixture.Gateway, "file", new { ExecutionType = "read", Path = "/dev/zero" }, this.fixture.DataSource.PairingKey, "gzip");
            await agent.Listener.RequestReceived(request);
            // The read of /dev/zero is still running here, so the cancellation has something to
            // stop.
            Assert.True(await this.Exists(request.Id));

            agent.Listener.CancellationRequestReceived(new CancellationRequest { Id = request.Id, CorrelationId = request.CorrelationId });

            Part part = Assert.Single(await this.fixture.Gateway.WaitFor(request.Id));
            Assert.Equal("error", part.Name);
            // The error part can arrive before the job has ended. Existence is therefore polled up
            // to 50 times, 100 ms apart (about 5 s), until it turns false.
            for (int i = 0; i < 50 && await this.Exists(request.Id); i++)
            {
                await Task.Delay(100);
            }
            Assert.False(await this.Exists(request.Id));
        }

        /// <summary>
        /// Asks the listener whether a request exists and reads its last existence answer back. The
        /// answer must be for this id, or the result would belong to another question.
        /// </summary>
        private async Task<bool> Exists(string id)
        {
            var listener = this.fixture.Agent.Listener;
            await listener.ExistenceRequestReceived(new ExistenceRequest { Id = Guid.Parse(id), CorrelationId = "exists" });
            Assert.Equal(Guid.Parse(id), listener.LastExistence.Id);
            return listener.LastExistence.RequestExists;
        }

        [Fact]
        public async Task FileBufferedSenderPostsTheResult()
        {
            // A numeric level is a Brotli quality; deflate falls back to Fastest.
            var settings = new Dictionary<string, string> { ["Agent:UseFileBuffer"] = "true", ["Agent:CompressionLevel"] = "5" };
            // An agent of its own with these settings, disposed when the test ends.
            await using var agent = new AgentFactory(settings);
            Assert.IsType<IntermediateFileHttpClientResultSender>(agent.Resolve<IResultSender>());
            // The fixture's data source belongs to the fixture's agent, so this agent needs its
            // own for the same folder.
            DataSource dataSource = RequestJobFixture.AddDataSource(agent, this.fixture.Folder);

            List<Part> parts = await RequestJobFixture.Send(agent, this.fixture.Gateway, "file", new { ExecutionType = "read", Path = Path.Join(this.fixture.Folder, "a.txt") }, dataSource.PairingKey, "deflate");

            Assert.Equal(("file", "deflate", "hello"), (parts.Single().Name, parts.Single().ContentEncoding, parts.Single().Body));
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Taxation.Gateway.Agent.DataSources;
using Taxation.Gateway.Agent.RequestHandling;
using Xunit;

namespace Taxation.Gateway.Agent.Tests
{
    /// <summary>
    /// Sql requests through RequestService and SqlRequestHandler, against the SQL Server stand-in.
    /// </summary>
    public class SqlRequestTests : IClassFixture<PageFixture>
    {
        private readonly PageFixture fixture;
        private readonly DataSource dataSource;

        public SqlRequestTests(PageFixture fixture)
        {
            this.fixture = fixture;
            this.dataSource = this.AddDataSource(fixture.Host);
        }

        private DataSource AddDataSource(string host)
        {
            var dataSource = new DataSource
            {
                PairingKey = Guid.NewGuid(),
                Name = "sql " + Guid.NewGuid(),
                Host = host,
                DefaultDatabase = "test",
                Username = "agent",
                Password = PageFixture.Password
            };
            this.fixture.Agent.Resolve<IDataSourceService>().AddDataSource(dataSource);
            return dataSource;
        }

        private Task<List<Part>> Send(object instructions)
        {
            // Every request here goes to the data source this instance added.
            return RequestJobFixture.Send(this.fixture.Agent, this.fixture.Gateway, "sql", instructions, this.dataSource.PairingKey, "gzip");
        }

        [Fact]
        public async Task ReaderSendsSchemaAndRowsOfEachResultSet()
        {
            List<Part> parts = await this.Send(new
            {
                ExecutionType = "reader",
                Query = "select 1 as id, @name as name, null as missing; select 2.5 as amount",
                Parameters = new[] { new { Name = "@name", Value = "Ann \"A\"", DataType = "System.String" } }
            });

            // Each result set gives a schematable part followed by a data part, so two selects
            // give four parts.
            Assert.Equal(new[] { "schematable", "data", "schematable", "data" }, parts.ConvertAll(p => p.Name));
            JArray columns = JArray.Parse(parts[0].Body);
            Assert.Equal(new[] { "id", "name", "missing" }, columns.Select(c => (string)c["ColumnName"]));
            // Rows come as CSV ending in \r\n. The value Ann "A" is quoted with its quotes
            // doubled, giving "Ann ""A""", and the null column is written as \0.
            Assert.Equal("1,\"Ann \"\"A\"\"\",\0\r\n", parts[1].Body);
            Assert.Equal("amount", (string)JArray.Parse(parts[2].Body)[0]["ColumnName"]);
            Assert.Equal("2.5\r\n", parts[3].Body);
        }

        [Fact]
        public async Task NonQuerySendsTheCountOfRows()
        {
            // A new table name on each run, so a table left in the test database earlier cannot
            // clash.
            string table = "t" + Guid.NewGuid().ToString("N");

            List<Part> parts = await this.Send(new { ExecutionType = "nonquery", Query = $"create table {table}(x int); insert into {table} values (1), (2), (3)" });

            Part part = Assert.Single(parts);
            // Three rows inserted, so the count sent is 3.
            Assert.Equal(("result", "3"), (part.Name, part.Body));
        }

        [Fact]
        public async Task ACancelledLongQueryEndsWithAnError()
        {
            // Its own pool (127.0.0.1), as SqlClient on Linux sends a synchronous command's
            // cancel only when the command's read returns, at its timeout.
            DataSource longRunning = this.AddDataSource("127.0.0.1," + this.fixture.SqlServer.Port);
            Request request = RequestJobFixture.NewRequest(this.fixture.Gateway, "sql", new
            {
                ExecutionType = "reader",
                Query = "with recursive c(x) as (select 1 union all select x + 1 from c) select count(*) from c"
            }, longRunning.PairingKey);
            request.TimeoutInSeconds = 5;
            await this.fixture.Agent.Listener.RequestReceived(request);
            // The wait gives the query time to start before the cancellation arrives.
            await Task.Delay(1000);

            this.fixture.Agent.Listener.CancellationRequestReceived(new CancellationRequest { Id = request.Id });

            Part part = Assert.Single(await this.fixture.Gateway.WaitFor(request.Id));
            Assert.Equal("error", part.Name);
            Assert.Contains("canceled", part.Body);
        }

        [Fact]
        public async Task AnUnknownExecutionTypeIsAnError()
        {
            Part part = Assert.Single(await this.Send(new { ExecutionType = "scalar", Query = "select 1" }));

            // Only reader and nonquery are shown working; scalar must give this exact error text.
            Assert.Equal(("error", "Unknown SQL execution type: scalar"), (part.Name, part.Body));
        }
    }
}

/*
 * Tests the data source service against the agent's real store on disk. Through IAsyncLifetime,
 * each test gets its own agent host, resolves the service once the host is built, and disposes the
 * host afterwards. All tests in a run share the same datasources.json file, so names get a fresh
 * GUID suffix to avoid clashing with entries left by other tests. The cases cover name uniqueness,
 * pairing key rules, encrypted passwords on disk and the calls made to the gateway.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Taxation.Gateway.Agent.DataSources;
using Xunit;

namespace Taxation.Gateway.Agent.Tests
{
    public class DataSourceServiceTests : IAsyncLifetime
    {
        /// <summary>
        /// xUnit makes a new instance of this class for every test, so each test builds its own
        /// host.
        /// </summary>
        private readonly AgentFactory agent = new AgentFactory();
        private IDataSourceService service;

        public ValueTask InitializeAsync()
        {
            // Resolving here builds and starts the host before the test body runs.
            this.service = this.agent.Resolve<IDataSourceService>();
            return ValueTask.CompletedTask;
        }

        public ValueTask DisposeAsync()
        {
            return this.agent.DisposeAsync();
        }

        /// <summary>
        /// Each call stores a data source under a new pairing key. The password is null unless one
        /// is given.
        /// </summary>
        private DataSource Add(string name, string password = null)
        {
            var dataSource = new DataSource { PairingKey = Guid.NewGuid(), Name = name, Host = "localhost", Username = "sa", Password = password };
            this.service.AddDataSource(dataSource);
            return dataSource;
        }

        [Fact]
        public void ANameInUseIsRefusedForAnotherDataSourceOnly()
        {
            string name = "sales " + Guid.NewGuid();
            DataSource first = this.Add(name);

            // The upper-cased name is refused, so the comparison ignores case. A null id excludes
            // no data source from the check.
            Assert.False(this.service.IsNameUnique(null, name.ToUpperInvariant()));
            // Passing the owner's own key excludes it from the check, so a data source may keep
            // its own name.
            Assert.True(this.service.IsNameUnique(first.PairingKey.ToString(), name));
            Assert.Throws<DataSourceNameAlreadyInUseException>(() => this.Add(name));
            DataSource second = this.Add("other " + Guid.NewGuid());
            second.Name = name;
            Assert.Throws<DataSourceNameAlreadyInUseException>(() => this.service.UpdateDataSource(second));
            // Updating the owner itself passes the name check, and the change is read back.
            first.Host = "elsewhere";
            this.service.UpdateDataSource(first);
            Assert.Equal("elsewhere", this.service.GetDataSource(first.PairingKey).Host);
        }

        [Fact]
        public void AnEmptyOrUsedPairingKeyIsRefusedAndAnUnknownOneIsNamed()
        {
            DataSource first = this.Add("first " + Guid.NewGuid());

            Assert.Throws<InvalidPairingKeyException>(() => this.service.AddDataSource(new DataSource { PairingKey = Guid.Empty, Name = "empty " + Guid.NewGuid() }));
            Assert.Throws<InvalidPairingKeyException>(() => this.service.AddDataSource(new DataSource { PairingKey = first.PairingKey, Name = "again " + Guid.NewGuid() }));
            Guid unknown = Guid.NewGuid();
            // Any exception type passes here; the only requirement is that its message names the
            // missing key.
            Exception e = Assert.ThrowsAny<Exception>(() => this.service.GetDataSource(unknown));
            Assert.Contains(unknown.ToString(), e.Message);
        }

        [Fact]
        public void PasswordsAreStoredEncryptedAndOneThatWontDecryptLoadsAsDecryptFailed()
        {
            DataSource kept = this.Add("kept " + Guid.NewGuid(), "Secret#1");
            // This is the file the service writes, in the Configuration folder beside the running
            // process.
            string file = Path.Join(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName), "Configuration", "datasources.json");
            Assert.DoesNotContain("Secret#1", File.ReadAllText(file));
            Assert.Equal("Secret#1", this.service.GetDataSource(kept.PairingKey).Password);

            // A record is appended straight into the file with a Password value that the agent
            // cannot decrypt. The assertions below show that the service reads the file again and
            // still loads that record.
            JArray stored = JArray.Parse(File.ReadAllText(file));
            Guid broken = Guid.NewGuid();
            stored.Add(JObject.FromObject(new { PairingKey = broken, Name = "broken " + broken, Password = "bm48DB21ecVaiODoHOZdxXG3oMHrfZEigGw=" }));
            File.WriteAllText(file, stored.ToString());

            DataSource loaded = this.service.GetDataSource(broken);
            // A record that fails to decrypt loads with status DecryptFailed and a null password
            // instead of throwing.
            Assert.Equal((DataSourceStatus.DecryptFailed, null), (loaded.Status, loaded.Password));
            // The broken record does not stop other passwords from decrypting.
            Assert.Equal("Secret#1", this.service.GetDataSource(kept.PairingKey).Password);
        }

        [Fact]
        public async Task GatewayCallsReportAnUnreachableGatewayAndAnUnknownKey()
        {
            // The test expects nothing to answer at this address, so the gateway call fails.
            var unreachable = new Dictionary<string, string> { ["Agent:GatewayUrl"] = "http://127.0.0.1:9/" };
            await using (var agent = new AgentFactory(unreachable))
            {
                // CreateDataSource is synchronous and wraps the failure in an exception whose
                // message names the gateway URL.
                var e = Assert.Throws<GatewayServerCommunicationException>(() => agent.Resolve<IDataSourceService>().CreateDataSource());
                Assert.Contains("http://127.0.0.1:9/", e.Message);
            }

            await using var gateway = new FakeGateway();
            await using var paired = new AgentFactory(new Dictionary<string, string> { ["Agent:GatewayUrl"] = gateway.BaseUrl });
            var service = paired.Resolve<IDataSourceService>();
            // The fake gateway records the new key. Its status endpoint answers "NotPaired" for
            // that key and 404 for any other, which the service reports as Unknown.
            Guid key = service.CreateDataSource();
            Assert.Equal(DataSourceStatus.NotPaired, await service.GetDataSourceStatus(new DataSource { PairingKey = key }));
            Assert.Equal(DataSourceStatus.Unknown, await service.GetDataSourceStatus(new DataSource { PairingKey = Guid.NewGuid() }));
        }
    }
}

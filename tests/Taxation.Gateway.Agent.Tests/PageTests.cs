using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using SqlServerStandIn;
using Taxation.Gateway.Agent.DataSources;
using Xunit;

namespace Taxation.Gateway.Agent.Tests
{
    /// <summary>
    /// The agent's pages as a browser uses them, with the test gateway and the SQL Server
    /// stand-in (login "agent", database "test") behind them.
    /// </summary>
    public sealed class PageFixture : IAsyncDisposable
    {
        public const string Password = "Secret#1";

        public PageFixture()
        {
            // The temporary folder also serves as an existing absolute path for FileAccess.Paths.
            this.DataFolder = Directory.CreateTempSubdirectory("agent-sql-").FullName;
            File.WriteAllBytes(Path.Join(this.DataFolder, "test.db"), Array.Empty<byte>());
            this.SqlServer = new TdsServer(0, this.DataFolder, "agent", Password);
            this.SqlServer.Start();
            // The Gateway property initializer runs before this constructor body, so
            // Gateway.BaseUrl is already set here.
            this.Agent = new AgentFactory(new Dictionary<string, string>
            {
                ["Agent:GatewayUrl"] = this.Gateway.BaseUrl,
                ["Agent:SqlConnectionTimeoutSeconds"] = "5"
            });
            // The factory's client follows redirects and keeps cookies, which carries the
            // antiforgery cookie from each GET to the POST that follows.
            this.Client = this.Agent.CreateClient();
        }

        public FakeGateway Gateway { get; } = new FakeGateway();

        public TdsServer SqlServer { get; }

        public string DataFolder { get; }

        public AgentFactory Agent { get; }

        public HttpClient Client { get; }

        /// <summary>
        /// This is the host,port form SQL Server connection strings use; for example, port 51000
        /// gives localhost,51000.
        /// </summary>
        public string Host => "localhost," + this.SqlServer.Port;

        public async Task<List<KeyValuePair<string, string>>> GetForm(string url)
        {
            return FormFields(await this.Client.GetStringAsync(url));
        }

        /// <summary>
        /// Each change removes every field with that name and then appends the new value, editing
        /// the passed list in place. If a name is changed twice, the later value wins.
        /// </summary>
        public async Task<string> Post(string url, List<KeyValuePair<string, string>> fields, params (string Name, string Value)[] changes)
        {
            foreach (var change in changes)
            {
                fields.RemoveAll(field => field.Key == change.Name);
                fields.Add(new KeyValuePair<string, string>(change.Name, change.Value));
            }
            HttpResponseMessage response = await this.Client.PostAsync(url, new FormUrlEncodedContent(fields));
            // After redirects, RequestUri is the final address. The returned text therefore starts
            // with where the post ended up, then a newline, then the page.
            return response.RequestMessage.RequestUri + "\n" + await response.Content.ReadAsStringAsync();
        }

        /// <summary>
        /// The form's fields as a browser posts them: inputs with a value, checked boxes and the
        /// selected options.
        /// </summary>
        public static List<KeyValuePair<string, string>> FormFields(string page)
        {
            var fields = new List<KeyValuePair<string, string>>();
            foreach (Match input in Regex.Matches(page, "<input [^>]*>"))
            {
                string name = Attribute(input.Value, "name");
                string value = Attribute(input.Value, "value");
                // Inputs without a name or a value are skipped. A checkbox is kept only if its tag
                // contains "checked", so unchecked boxes are left out as a browser leaves them.
                if (name != null && value != null && (Attribute(input.Value, "type") != "checkbox" || input.Value.Contains("checked")))
                {
                    // Values are HTML-decoded because the page encodes them inside the attribute.
                    fields.Add(new KeyValuePair<string, string>(name, WebUtility.HtmlDecode(value)));
                }
            }
            foreach (Match select in Regex.Matches(page, "<select [^>]*name=\"([^\"]+)\"[\\s\\S]*?</select>"))
            {
                // Each select is matched lazily up to its own closing tag. Its value is the option
                // marked selected, or an empty string if no option is marked.
                fields.Add(new KeyValuePair<string, string>(select.Groups[1].Value, Regex.Match(select.Value, "<option value=\"([^\"]*)\" selected").Groups[1].Value));
            }
            return fields;
        }

        public static string MessageFor(string page, string name)
        {
            // This returns the text of the validation element for the field, or an empty string if
            // there is none. The name is escaped so that, for example, the dots and brackets in
            // DataSource.FileAccess.Paths[0] match literally.
            return WebUtility.HtmlDecode(Regex.Match(page, $"data-valmsg-for=\"{Regex.Escape(name)}\"[^>]*>([^<]*)<").Groups[1].Value);
        }

        private static string Attribute(string tag, string name)
        {
            // The leading space keeps a search for name from matching inside attributes such as
            // data-valmsg-for. Only double-quoted values are found.
            Match match = Regex.Match(tag, $" {name}=\"([^\"]*)\"");
            return match.Success ? match.Groups[1].Value : null;
        }

        public async ValueTask DisposeAsync()
        {
            await this.Agent.DisposeAsync();
            await this.Gateway.DisposeAsync();
            this.SqlServer.Dispose();
            Directory.Delete(this.DataFolder, true);
        }
    }

    public class PageTests : IClassFixture<PageFixture>
    {
        private readonly PageFixture fixture;

        public PageTests(PageFixture fixture)
        {
            this.fixture = fixture;
        }

        private (string Name, string Value)[] DataSourceFields(string name, string path)
        {
            return new[]
            {
                ("DataSource.Name", name),
                ("DataSource.Database.Host", this.fixture.Host),
                ("DataSource.Database.DefaultDatabase", "test"),
                ("DataSource.Database.AuthenticationType", "SqlServer"),
                ("DataSource.Database.Username", "agent"),
                ("DataSource.Database.Password", PageFixture.Password),
                ("DataSource.FileAccess.Paths", path)
            };
        }

        /// <summary>
        /// The data source is stored through the service, bypassing the pages. Its key is also
        /// entered at the gateway, as creating it through a page would do, so the gateway's delete
        /// and status calls find it.
        /// </summary>
        private DataSource AddDataSource()
        {
            var dataSource = new DataSource
            {
                PairingKey = Guid.NewGuid(),
                Name = "stored " + Guid.NewGuid(),
                Host = this.fixture.Host,
                DefaultDatabase = "test",
                Username = "agent",
                Password = PageFixture.Password,
                FileAccess = new DataSources.FileAccess { Paths = { this.fixture.DataFolder } }
            };
            this.fixture.Agent.Resolve<IDataSourceService>().AddDataSource(dataSource);
            this.fixture.Gateway.Keys[dataSource.PairingKey] = true;
            return dataSource;
        }

        [Fact]
        public async Task CreateShowsThePairingKeyAndTheListShowsTheDataSource()
        {
            string name = "created " + Guid.NewGuid();

            // The form is fetched first for its antiforgery token and defaults; the data source
            // fields then overwrite them.
            string page = await this.fixture.Post("/Create", await this.fixture.GetForm("/Create"), this.DataSourceFields(name, this.fixture.DataFolder));

            Guid key = Guid.Parse(Regex.Match(page, "id=\"pairing-key\">([^<]+)<").Groups[1].Value);
            Assert.True(this.fixture.Gateway.Keys.ContainsKey(key));
            DataSource stored = this.fixture.Agent.Resolve<IDataSourceService>().GetDataSource(key);
            // IntegratedSecurity is false because the posted authentication type is SqlServer.
            Assert.Equal((name, PageFixture.Password, false), (stored.Name, stored.Password, stored.IntegratedSecurity));
            Assert.Equal(new[] { this.fixture.DataFolder }, stored.FileAccess.Paths);
            string list = await this.fixture.Client.GetStringAsync("/");
            // The gateway reports NotPaired for a key it holds, so the list shows that status in
            // the cell after the name.
            Assert.Matches($"{Regex.Escape(name)}</td>\\s*<td>Not paired with a data connection", list);
        }

        [Fact]
        public async Task EditSavesChangesAndKeepsThePasswordThatIsNotRetyped()
        {
            DataSource dataSource = this.AddDataSource();
            string renamed = "renamed " + Guid.NewGuid();

            // Only the name is changed. The other fields, including the password, are posted as
            // the form gives them, and the stored password must stay unchanged.
            string page = await this.fixture.Post("/Edit", await this.fixture.GetForm("/Edit?id=" + dataSource.PairingKey), ("DataSource.Name", renamed));

            Assert.Contains(renamed, page);
            DataSource stored = this.fixture.Agent.Resolve<IDataSourceService>().GetDataSource(dataSource.PairingKey);
            Assert.Equal((renamed, PageFixture.Password), (stored.Name, stored.Password));
        }

        [Fact]
        public async Task DeleteRemovesTheDataSourceHereAndAtTheGateway()
        {
            DataSource dataSource = this.AddDataSource();

            // Each row's form holds the same antiforgery token; one is posted.
            var token = (await this.fixture.GetForm("/")).Take(1).ToList();
            // The handler=Delete query selects the page's Delete post handler, following the Razor
            // Pages convention.
            string page = await this.fixture.Post("/?handler=Delete&id=" + dataSource.PairingKey, token);

            Assert.DoesNotContain(dataSource.Name, page);
            Assert.False(this.fixture.Gateway.Keys.ContainsKey(dataSource.PairingKey));
            Assert.DoesNotContain(this.fixture.Agent.Resolve<IDataSourceService>().GetAllDataSources(), ds => ds.PairingKey == dataSource.PairingKey);
        }

        [Fact]
        public async Task ProxySettingsAreSavedAndReadBack()
        {
            // The settings page writes agent.json beside the process. The finally block restores
            // it so that agents started later read the original settings.
            string agentJson = Path.Join(Path.GetDirectoryName(Environment.ProcessPath), "Configuration", "agent.json");
            string original = File.ReadAllText(agentJson);
            try
            {
                string saved = await this.fixture.Post("/Settings", await this.fixture.GetForm("/Settings"),
                    ("ProxySettings.Enabled", "true"), ("ProxySettings.Url", "http://proxy.example"), ("ProxySettings.Port", "8080"),
                    ("ProxySettings.Username", "proxyuser"), ("ProxySettings.Password", "proxy#pw"));
                Assert.Contains("The settings were saved", saved);
                Assert.DoesNotContain("proxy#pw", File.ReadAllText(agentJson));

                var fields = await this.fixture.GetForm("/Settings");

                Assert.Contains(new KeyValuePair<string, string>("ProxySettings.Enabled", "true"), fields);
                Assert.Contains(new KeyValuePair<string, string>("ProxySettings.Url", "http://proxy.example"), fields);
                Assert.Contains(new KeyValuePair<string, string>("ProxySettings.Port", "8080"), fields);
                Assert.Contains(new KeyValuePair<string, string>("ProxySettings.Username", "proxyuser"), fields);
                // The saved password is never shown back. The form gives only a flag, whose value
                // comes from a bool as "True".
                Assert.Contains(new KeyValuePair<string, string>("ProxySettings.PasswordIsSet", "True"), fields);

                // The next start builds its proxy from the saved file, with the password as typed.
                await using var restarted = new AgentFactory();
                var proxy = (WebProxy)restarted.Resolve<IWebProxy>();
                NetworkCredential credential = proxy.Credentials.GetCredential(proxy.Address, "Basic");
                Assert.Equal(("proxy.example", 8080, "proxyuser", "proxy#pw"), (proxy.Address.Host, proxy.Address.Port, credential.UserName, credential.Password));
            }
            finally
            {
                File.WriteAllText(agentJson, original);
            }
        }

        [Fact]
        public async Task FormsShowEachValidatorMessageBesideItsField()
        {
            // An empty name and a relative path each fail their own validator.
            string page = await this.fixture.Post("/Create", await this.fixture.GetForm("/Create"), this.DataSourceFields("", "relative/path"));
            Assert.Equal("Name is required", PageFixture.MessageFor(page, "DataSource.Name"));
            Assert.Equal("Relative paths are not allowed", PageFixture.MessageFor(page, "DataSource.FileAccess.Paths[0]"));

            page = await this.fixture.Post("/Create", await this.fixture.GetForm("/Create"), this.DataSourceFields("missing " + Guid.NewGuid(), "/no/such/folder"));
            Assert.Equal("Does not exist", PageFixture.MessageFor(page, "DataSource.FileAccess.Paths[0]"));
            // The message must appear exactly once, beside the field, and not also anywhere else
            // on the page.
            Assert.Single(Regex.Matches(page, ">Does not exist<"));

            // The proxy URL has no scheme and the port is empty, so the port's required message is
            // expected.
            page = await this.fixture.Post("/Settings", await this.fixture.GetForm("/Settings"), ("ProxySettings.Enabled", "true"), ("ProxySettings.Url", "proxy.example"), ("ProxySettings.Port", ""));
            Assert.Equal("Port is required", PageFixture.MessageFor(page, "ProxySettings.Port"));
        }

        [Fact]
        public async Task ConnectionCheckReportsALoginFailureAndAnUnknownDatabase()
        {
            // Post applies the changes in order, so the appended password replaces the one in the
            // field set: "wrong" is posted.
            string page = await this.fixture.Post("/Create", await this.fixture.GetForm("/Create"), this.DataSourceFields("wrong " + Guid.NewGuid(), this.fixture.DataFolder).Append(("DataSource.Database.Password", "wrong")).ToArray());
            Assert.Equal("Login failed", PageFixture.MessageFor(page, "DataSource.Database.Password"));

            page = await this.fixture.Post("/Create", await this.fixture.GetForm("/Create"), this.DataSourceFields("unknown " + Guid.NewGuid(), this.fixture.DataFolder).Append(("DataSource.Database.DefaultDatabase", "nosuch")).ToArray());
            Assert.Equal("Cannot find database", PageFixture.MessageFor(page, "DataSource.Database.DefaultDatabase"));
        }
    }
}

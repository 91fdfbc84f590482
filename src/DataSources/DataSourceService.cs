/*
 * Stores the agent's data sources in one indented JSON file and calls the gateway's agent API to
 * create data sources, delete them and query their status. Every read goes through Load, which
 * decrypts passwords in memory. Every write sends the whole list through Save, which encrypts each
 * non-empty password again before writing. Add, Update and Remove hold fileLock across the whole
 * load, check and save sequence, so two writers in this instance cannot overwrite each other's
 * change. All gateway calls share CallGateway, which builds the URL under api/agents/{Id}/ and
 * turns transport failures and non-success answers into GatewayServerCommunicationException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Serilog;

namespace Taxation.Gateway.Agent.DataSources
{
    /// <summary>
    /// Keeps the data sources in a JSON file, with passwords encrypted, and registers them with the
    /// gateway's HTTP API.
    /// </summary>
    public class DataSourceService : IDataSourceService
    {
        private const string KeyContainerName = "AgentDataSourceKeyContainer";
        private readonly IHttpClientFactory httpClientFactory;
        private readonly AgentSettings agentSettings;
        private readonly string filePath;
        /// <summary>
        /// Guards each read and each read-modify-write of the file. Load takes the lock again while
        /// a writer already holds it; this works because C# lock is reentrant on the same thread.
        /// </summary>
        private readonly object fileLock = new object();

        public DataSourceService(IHttpClientFactory httpClientFactory, AgentSettings agentSettings, string filePath)
        {
            this.httpClientFactory = httpClientFactory;
            this.agentSettings = agentSettings;
            this.filePath = filePath;
        }

        /// <summary>
        /// Each call reads and decrypts the file again, so callers get new objects that they can
        /// change without touching the file.
        /// </summary>
        public IEnumerable<DataSource> GetAllDataSources()
        {
            return this.Load();
        }

        /// <summary>
        /// Throws KeyNotFoundException instead of returning null. RequestService.HandleRequest
        /// relies on this: an unknown key takes its error path and is reported back to the gateway.
        /// </summary>
        public DataSource GetDataSource(Guid pairingKey)
        {
            return this.Load().FirstOrDefault(ds => ds.PairingKey == pairingKey)
                ?? throw new KeyNotFoundException($"Data source with pairing key '{pairingKey}' was not found.");
        }

        /// <summary>
        /// A pairing key that does not parse becomes Guid.Empty, so the name is checked against
        /// every stored source. AddDataSource never stores an empty key, so no stored source is
        /// skipped. Example: IsNameUnique("new", "Sales") is false when any stored source is named
        /// "sales".
        /// </summary>
        public bool IsNameUnique(string pairingKey, string name)
        {
            Guid.TryParse(pairingKey, out Guid key);
            return !NameInUse(this.Load(), key, name);
        }

        /// <summary>
        /// Blocks on the POST. GetAwaiter().GetResult() rethrows the original exception rather than
        /// an AggregateException. The gateway's body is a JSON Guid, which becomes the new pairing
        /// key. Nothing is stored locally here. Without an accepted status, CallGateway never
        /// returns null.
        /// </summary>
        public Guid CreateDataSource()
        {
            string json = this.CallGateway(HttpMethod.Post, "datasources").GetAwaiter().GetResult();
            return JsonConvert.DeserializeObject<Guid>(json);
        }

        public void AddDataSource(DataSource dataSource)
        {
            lock (this.fileLock)
            {
                List<DataSource> dataSources = this.Load();
                // The key check runs before the name check. A source whose key and name both clash
                // therefore gets InvalidPairingKeyException.
                if (dataSource.PairingKey == Guid.Empty || dataSources.Any(ds => ds.PairingKey == dataSource.PairingKey))
                {
                    throw new InvalidPairingKeyException($"The pairing key '{dataSource.PairingKey}' is empty or already in use.");
                }
                this.AssertNameUnique(dataSources, dataSource);
                dataSources.Add(dataSource);
                this.Save(dataSources);
            }
        }

        /// <summary>
        /// Replaces the entry at its index, so the order in the file is kept. The name check skips
        /// the entry's own key, so keeping a name, or changing only its case, passes.
        /// </summary>
        public void UpdateDataSource(DataSource dataSource)
        {
            lock (this.fileLock)
            {
                List<DataSource> dataSources = this.Load();
                int index = dataSources.FindIndex(ds => ds.PairingKey == dataSource.PairingKey);
                if (index < 0)
                {
                    throw new KeyNotFoundException($"Data source with pairing key '{dataSource.PairingKey}' was not found.");
                }
                this.AssertNameUnique(dataSources, dataSource);
                dataSources[index] = dataSource;
                this.Save(dataSources);
            }
        }

        /// <summary>
        /// The gateway delete runs first and outside the lock, because C# allows no await inside a
        /// lock. If the gateway cannot be reached, or answers with an error other than 404, the
        /// exception propagates and the local entry stays.
        /// </summary>
        public async Task RemoveDataSource(Guid pairingKey)
        {
            // A key that the gateway no longer knows is still removed here.
            await this.CallGateway(HttpMethod.Delete, $"datasources/{pairingKey}", HttpStatusCode.NotFound);
            lock (this.fileLock)
            {
                List<DataSource> dataSources = this.Load();
                // The file is rewritten only when an entry matched, so an unknown key leaves the
                // file untouched.
                if (dataSources.RemoveAll(ds => ds.PairingKey == pairingKey) > 0)
                {
                    this.Save(dataSources);
                }
            }
        }

        public async Task<DataSourceStatus> GetDataSourceStatus(DataSource dataSource)
        {
            // A 404 gives Unknown. Any other body is read as the enum, so a body of 4 gives
            // AgentOnline.
            string json = await this.CallGateway(HttpMethod.Get, $"datasources/{dataSource.PairingKey}/status", HttpStatusCode.NotFound);
            return json == null ? DataSourceStatus.Unknown : JsonConvert.DeserializeObject<DataSourceStatus>(json);
        }

        /// <summary>
        /// Compares names ordinally and ignoring case, and skips the source with the given key.
        /// With a stored source {key A, "Sales"}, key A and name "SALES" give false, while key B
        /// and name "sales" give true. Two null names also count as equal.
        /// </summary>
        private static bool NameInUse(IEnumerable<DataSource> dataSources, Guid pairingKey, string name)
        {
            return dataSources.Any(ds => ds.PairingKey != pairingKey && string.Equals(ds.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        private void AssertNameUnique(List<DataSource> dataSources, DataSource dataSource)
        {
            if (NameInUse(dataSources, dataSource.PairingKey, dataSource.Name))
            {
                throw new DataSourceNameAlreadyInUseException($"The name '{dataSource.Name}' is already in use.");
            }
        }

        /// <summary>
        /// Returns the body, or null when the gateway answers with the accepted status.
        /// </summary>
        private async Task<string> CallGateway(HttpMethod method, string path, HttpStatusCode? acceptedStatus = null)
        {
            var uri = new Uri(new Uri(this.agentSettings.GatewayUrl), $"api/agents/{this.agentSettings.Id}/{path}");
            var request = new HttpRequestMessage(method, uri);
            request.Headers.Add("AgentId", this.agentSettings.Id.ToString());
            HttpResponseMessage response;
            try
            {
                // The factory's clients use the IWebProxy handler set up in Program, so these
                // calls go through the configured proxy.
                response = await this.httpClientFactory.CreateClient().SendAsync(request);
            }
            catch (Exception e)
            {
                // Any failure to send, such as DNS, connection or timeout errors, is logged with
                // its exception and then rethrown as GatewayServerCommunicationException carrying
                // only the message.
                Log.Warning(e, "Could not reach the gateway server at '{Url}'", uri);
                throw new GatewayServerCommunicationException($"Could not reach the gateway server at '{uri}': {e.Message}");
            }
            // This check comes before the success check, so an accepted 404 returns null instead
            // of throwing. When acceptedStatus is null, the nullable comparison is never true.
            if (response.StatusCode == acceptedStatus)
            {
                return null;
            }
            if (!response.IsSuccessStatusCode)
            {
                throw new GatewayServerCommunicationException($"The gateway server answered {(int)response.StatusCode} ({response.ReasonPhrase}) to {method} '{uri}'.");
            }
            return await response.Content.ReadAsStringAsync();
        }

        private List<DataSource> Load()
        {
            lock (this.fileLock)
            {
                // A missing file means no data sources yet. A file holding the JSON null also
                // gives an empty list.
                if (!File.Exists(this.filePath))
                {
                    return new List<DataSource>();
                }
                var dataSources = JsonConvert.DeserializeObject<List<DataSource>>(File.ReadAllText(this.filePath)) ?? new List<DataSource>();
                foreach (DataSource dataSource in dataSources.Where(ds => !string.IsNullOrEmpty(ds.Password)))
                {
                    try
                    {
                        // A failed decryption does not stop the load. That source comes back with
                        // no password and the status DecryptFailed, and the other sources still
                        // load.
                        dataSource.Password = dataSource.Password.Decrypt(KeyContainerName);
                    }
                    catch (Exception e)
                    {
                        Log.Warning("Could not decrypt the password of data source '{Name}': {Message}", dataSource.Name, e.Message);
                        dataSource.Password = null;
                        dataSource.Status = DataSourceStatus.DecryptFailed;
                    }
                }
                return dataSources;
            }
        }

        private void Save(List<DataSource> dataSources)
        {
            // Copies each source, so the caller's objects keep their clear passwords. Only the
            // fields listed here are copied, so Status is not carried into the file. Callers hold
            // fileLock; Save does not take it.
            var stored = dataSources.Select(ds => new DataSource
            {
                PairingKey = ds.PairingKey,
                Name = ds.Name,
                Host = ds.Host,
                Username = ds.Username,
                Password = string.IsNullOrEmpty(ds.Password) ? ds.Password : ds.Password.Encrypt(KeyContainerName),
                DefaultDatabase = ds.DefaultDatabase,
                IntegratedSecurity = ds.IntegratedSecurity,
                FileAccess = ds.FileAccess
            });
            // Creates the folder before the first write; the call does nothing when the folder
            // already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(this.filePath));
            File.WriteAllText(this.filePath, JsonConvert.SerializeObject(stored, Formatting.Indented));
        }
    }
}

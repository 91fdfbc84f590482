using System;
using Newtonsoft.Json;

namespace Taxation.Gateway.Agent.DataSources
{
    /// <summary>
    /// A SQL Server database and the file paths that the gateway may use, paired with the gateway
    /// by PairingKey. Password holds the plain text in memory and is stored encrypted.
    /// </summary>
    public class DataSource
    {
        public Guid PairingKey { get; set; }
        public string Name { get; set; }
        public string Host { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string DefaultDatabase { get; set; }
        public bool IntegratedSecurity { get; set; }
        public FileAccess FileAccess { get; set; } = new FileAccess();

        [JsonIgnore]
        public DataSourceStatus Status { get; set; }
    }
}

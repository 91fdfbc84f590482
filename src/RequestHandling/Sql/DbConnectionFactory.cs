/*
 * Builds an unopened SQL Server connection for a data source. It uses the request's database when
 * one is given and the data source's default otherwise, and callers open the connection
 * themselves.
 */
using System.Data.Common;
using System.Data.SqlClient;
using Taxation.Gateway.Agent.DataSources;

namespace Taxation.Gateway.Agent.RequestHandling.Sql
{
    public class DbConnectionFactory : IDbConnectionFactory
    {
        private readonly AgentSettings settings;

        public DbConnectionFactory(AgentSettings settings)
        {
            this.settings = settings;
        }

        public DbConnection CreateConnection(DataSource dataSource, string? database)
        {
            var factory = SqlClientFactory.Instance;
            // DbProviderFactory.CreateConnection may return null, so that case is turned into an
            // exception here.
            var connection = factory.CreateConnection();
            if (connection == null)
            {
                throw new System.Exception("DbConnection is null.");
            }

            // Null credentials become empty strings. ConnectTimeout is taken from the agent
            // settings in seconds and limits how long opening the connection waits.
            connection.ConnectionString = new SqlConnectionStringBuilder
            {
                DataSource = dataSource.Host,
                InitialCatalog = database ?? dataSource.DefaultDatabase,
                IntegratedSecurity = dataSource.IntegratedSecurity,
                UserID = dataSource.Username ?? string.Empty,
                Password = dataSource.Password ?? string.Empty,
                ConnectTimeout = settings.SqlConnectionTimeoutSeconds
            }.ConnectionString;
            return connection;
        }
    }
}

/*
 * Declares how a DbConnection is obtained for a DataSource and an optional database name.
 */
using System.Data.Common;
using Taxation.Gateway.Agent.DataSources;

namespace Taxation.Gateway.Agent.RequestHandling.Sql
{
    public interface IDbConnectionFactory
    {
        DbConnection CreateConnection(DataSource dataSource, string? database);
    }
}

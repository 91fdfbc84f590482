/*
 * Contract of the data source store that Program registers as a singleton. It covers the local
 * list plus the gateway calls that create, delete and query data sources. Removing and the status
 * query are asynchronous; the other members block.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Taxation.Gateway.Agent.DataSources
{
    public interface IDataSourceService
    {
        IEnumerable<DataSource> GetAllDataSources();

        DataSource GetDataSource(Guid pairingKey);

        bool IsNameUnique(string pairingKey, string name);

        Guid CreateDataSource();

        void AddDataSource(DataSource dataSource);

        void UpdateDataSource(DataSource dataSource);

        Task RemoveDataSource(Guid pairingKey);

        Task<DataSourceStatus> GetDataSourceStatus(DataSource dataSource);
    }
}

/*
 * Row for the data source list: name, pairing key, the resolved status and its display message.
 */
using System;
using Taxation.Gateway.Agent.DataSources;

namespace Taxation.Gateway.Agent.Pages
{
    public class DataSourceViewModel
    {
        public Guid PairingKey { get; set; }

        public DataSourceStatus Status { get; set; }

        public string StatusMessage { get; set; }

        public string Name { get; set; }
    }
}

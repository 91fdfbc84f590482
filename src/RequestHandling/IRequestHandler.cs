/*
 * Runs one request against a data source and writes its output through the given SendPart
 * callback.
 */
using System.Threading.Tasks;
using Taxation.Gateway.Agent.DataSources;

namespace Taxation.Gateway.Agent.RequestHandling
{
    public interface IRequestHandler
    {
        Task ExecuteAsync(Request request, DataSource dataSource, SendPart sendPart);
    }
}

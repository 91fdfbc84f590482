/*
 * States a data source can have. DecryptFailed is set locally by DataSourceService.Load; the
 * gateway's status answer is read into the others.
 */
namespace Taxation.Gateway.Agent.DataSources
{
    public enum DataSourceStatus
    {
        Unknown,
        NotPaired,
        IsPending,
        AgentOffline,
        AgentOnline,
        DecryptFailed
    }
}

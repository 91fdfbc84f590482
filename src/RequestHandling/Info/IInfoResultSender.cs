/*
 * Contract for sending an info request's result for one data source id through sendPart, with a
 * cancellation token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Taxation.Gateway.Agent.RequestHandling.Info
{
    public interface IInfoResultSender
    {
        Task SendResult(InfoRequest request, Guid dataSourceId, CancellationToken cancellationToken, SendPart sendPart);
    }
}

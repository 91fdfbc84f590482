/*
 * The agent's link to the gateway. RequestService.StartAsync sets the three callbacks and then
 * starts the connection. Requests, cancellations and existence queries arrive through the
 * callbacks, and SendRequestAck and SignalRequestExistence send the answers.
 */
using System;
using System.Threading.Tasks;

namespace Taxation.Gateway.Agent.RequestHandling
{
    public interface IAgentRequestListener
    {
        Func<Request, Task> RequestReceived { get; set; }

        Action<CancellationRequest> CancellationRequestReceived { get; set; }

        Func<ExistenceRequest, Task> ExistenceRequestReceived { get; set; }

        Task StartConnection();

        void StopConnection();

        Task SignalRequestExistence(SignalRequestExistenceRequest request);

        Task SendRequestAck(SendRequestAckRequest request);
    }
}

/*
 * Payload sent to the hub to acknowledge a request by its ID and correlation ID.
 */
namespace Taxation.Gateway.Agent.RequestHandling
{
    public class SendRequestAckRequest
    {
        public string Id { get; set; }

        public string CorrelationId { get; set; }
    }
}

/*
 * Plain data holder pairing a string Id with a string CorrelationId.
 */
namespace Taxation.Gateway.Agent.RequestHandling
{
    public class CancellationRequest
    {
        public string Id { get; set; }
        public string CorrelationId { get; set; }
    }
}

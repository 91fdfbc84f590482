/*
 * Reply payload for an existence query: the request's ID and correlation ID, with a flag saying
 * whether it exists.
 */
using System;

namespace Taxation.Gateway.Agent.RequestHandling
{
    public class SignalRequestExistenceRequest
    {
        public Guid Id { get; set; }

        public string CorrelationId { get; set; }

        public bool RequestExists { get; set; }
    }
}

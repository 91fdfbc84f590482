/*
 * Plain data holder pairing a Guid Id with a string CorrelationId.
 */
using System;

namespace Taxation.Gateway.Agent.RequestHandling
{
    public class ExistenceRequest
    {
        public Guid Id { get; set; }
        public string CorrelationId { get; set; }
    }
}

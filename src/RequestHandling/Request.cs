/*
 * Data carrier for a request pushed by the hub on its "request" message. The properties are
 * settable so the payload can be deserialized into it, and TimeoutInSeconds is nullable so an
 * absent timeout stays distinct from zero.
 */
using System;
using System.Threading;

namespace Taxation.Gateway.Agent.RequestHandling
{
    public class Request
    {
        public string Id { get; set; }
        public string Type { get; set; }
        public Guid DataSourceId { get; set; }
        public string CorrelationId { get; set; }
        public int? TimeoutInSeconds { get; set; }
        public string ResponsePostUrl { get; set; }
        public string AcceptEncoding { get; set; }
        public string Instructions { get; set; }
        public CancellationToken CancellationToken { get; set; }
    }
}

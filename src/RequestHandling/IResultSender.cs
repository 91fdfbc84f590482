/*
 * Posts a request's result to a URL. writeResult gets the SendPart to write parts with.
 * RequestService passes null for headerValues.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Taxation.Gateway.Agent.RequestHandling
{
    public interface IResultSender
    {
        Task SendResult(CancellationToken cancellationToken, string url, string acceptEncoding, IEnumerable<KeyValuePair<string, string>> headerValues, Func<SendPart, Task> writeResult);
    }
}

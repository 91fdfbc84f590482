using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Taxation.Gateway.Agent.RequestHandling
{
    /// <summary>
    /// Writes one named part of a result; writeResult fills its body.
    /// </summary>
    public delegate Task SendPart(string partName, string contentType, IEnumerable<KeyValuePair<string, string?>>? headerValues, Func<StreamWriter, Task> writeResult);
}

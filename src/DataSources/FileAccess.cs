/*
 * Lists the file paths configured for a data source; the list starts empty rather than null.
 */
using System.Collections.Generic;

namespace Taxation.Gateway.Agent.DataSources
{
    public class FileAccess
    {
        public List<string> Paths { get; set; } = new List<string>();
    }
}

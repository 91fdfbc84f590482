/*
 * Result shape serialized as JSON by FileListResultSender: bare directory and file names.
 */
using System.Collections.Generic;

namespace Taxation.Gateway.Agent.RequestHandling.File
{
    public class FileList
    {
        public IEnumerable<string> Directories { get; set; } = null!;
        public IEnumerable<string> Files { get; set; } = null!;
    }
}

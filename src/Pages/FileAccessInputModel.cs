/*
 * Folder paths the data source may access, one entry per path.
 */
using System.Collections.Generic;

namespace Taxation.Gateway.Agent.Pages
{
    public class FileAccessInputModel
    {
        public List<string> Paths { get; set; } = new List<string>();
    }
}

/*
 * Decides whether a path may be touched. Paths under the agent's own directory are refused first.
 * A data source with no allowed paths then refuses everything, and otherwise the path must lie at
 * or under one of the allowed paths.
 */
using System;
using System.Linq;
using Serilog;
using Taxation.Gateway.Agent.DataSources;

namespace Taxation.Gateway.Agent.RequestHandling.File
{
    public class FilePermissionService : IFilePermissionService
    {
        private readonly FileAccess fileAccess;

        public FilePermissionService(FileAccess fileAccess)
        {
            this.fileAccess = fileAccess;
        }

        /// <summary>
        /// Directory of the running executable, worked out once per process on first use.
        /// </summary>
        private static readonly Lazy<string> ExePath = new Lazy<string>(() => System.IO.Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule!.FileName!));

        public void AssertPermission(string path)
        {
            // Checked first, so even an allowed path that covers the agent directory cannot reach
            // into it. A null path is never a sub-path of anything, so it always ends at one of
            // the refusals.
            if (path.IsSubPathOf(ExePath.Value!))
            {
                throw new UnauthorizedAccessException("The resource '" + path + "' were not allowed since its within a sub-path to the agent home directory.");
            }
            if (fileAccess.Paths.Count == 0)
            {
                // Ignore files when no files are allowed
                throw new UnauthorizedAccessException("The data source does not allow file access.");
            }
            if (fileAccess.Paths.Any(path.IsSubPathOf))
            {
                return;
            }
            throw new UnauthorizedAccessException("The resource '" + path + "' was not allowed access since it's path was not allowed by the data source.");
        }
    }
}

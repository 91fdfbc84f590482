/*
 * Lists the immediate subdirectories and files of a permitted directory and sends them as one
 * indented JSON part named directoryList. The optional filter pattern applies to both lists, and
 * each entry is reduced to its bare name before serialization.
 */
using System.Collections.Generic;
using System.IO.Abstractions;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Serilog;

namespace Taxation.Gateway.Agent.RequestHandling.File
{
    public class FileListResultSender : IFileResultSender
    {
        public const string ResultType = "list";
        private readonly IFileSystem fileSystem;

        public FileListResultSender(IFileSystem fileSystem)
        {
            this.fileSystem = fileSystem;
        }

        public async Task SendResult(FileRequest request, IFilePermissionService filePermissionService, CancellationToken cancellationToken, SendPart sendPart)
        {
            await sendPart("directoryList", "application/json", null, async streamWriter =>
            {
                filePermissionService.AssertPermission(request.Path);

                // Both queries run only after the permission check passes; their Select
                // projections stay lazy and are enumerated while the object is serialized.
                IEnumerable<string> files = GetFiles(request.Path, request.FilterPattern);
                IEnumerable<string> directories = GetDirectories(request.Path, request.FilterPattern);

                var fileList = new FileList
                {
                    Directories = directories,
                    Files = files
                };
                // Example: a directory holding a.txt and a folder sub gives {"Directories":
                // ["sub"], "Files": ["a.txt"]}, laid out over several lines.
                await streamWriter.WriteAsync(JsonConvert.SerializeObject(fileList, Formatting.Indented));
            });
        }

        private IEnumerable<string> GetFiles(string path, string filter)
        {
            // A null or empty filter lists every top-level entry; otherwise a pattern such as
            // "*.csv" is handed to the directory query, still without descending into subfolders.
            if (string.IsNullOrEmpty(filter))
            {
                return fileSystem.Directory.GetFiles(path).Select(System.IO.Path.GetFileName);
            }
            return fileSystem.Directory.GetFiles(path, filter).Select(System.IO.Path.GetFileName);
        }

        private IEnumerable<string> GetDirectories(string path, string filter)
        {
            if (string.IsNullOrEmpty(filter))
            {
                return fileSystem.Directory.GetDirectories(path).Select(System.IO.Path.GetFileName);
            }
            return fileSystem.Directory.GetDirectories(path, filter).Select(System.IO.Path.GetFileName);
        }
    }
}

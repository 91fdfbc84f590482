/*
 * Answers whether a file exists at the requested path, after the permission check, by writing True
 * or False as a text part named fileExist.
 */
using System.Globalization;
using System.IO.Abstractions;
using System.Threading;
using System.Threading.Tasks;
using Serilog;

namespace Taxation.Gateway.Agent.RequestHandling.File
{
    public class FileExistResultSender : IFileResultSender
    {
        public const string ResultType = "fileExist";
        private readonly IFileSystem fileSystem;

        public FileExistResultSender(IFileSystem fileSystem)
        {
            this.fileSystem = fileSystem;
        }

        public async Task SendResult(FileRequest request, IFilePermissionService filePermissionService, CancellationToken cancellationToken, SendPart sendPart)
        {
            await sendPart(ResultType, "text/plain", null, async streamWriter =>
            {
                filePermissionService.AssertPermission(request.Path);

                // With the real file system, File.Exists is false for a directory path, so a
                // folder answers False here.
                bool exists = fileSystem.File.Exists(request.Path);
                await streamWriter.WriteAsync(exists.ToString(CultureInfo.InvariantCulture));
            });
        }
    }
}

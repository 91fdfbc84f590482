/*
 * Streams a permitted file's raw bytes to the client as an application/octet-stream part named
 * file.
 */
using System.IO;
using System.IO.Abstractions;
using System.Threading;
using System.Threading.Tasks;
using Serilog;

namespace Taxation.Gateway.Agent.RequestHandling.File
{
    public class FileReadResultSender : IFileResultSender
    {
        public const string ResultType = "read";
        private readonly IFileSystem fileSystem;

        public FileReadResultSender(IFileSystem fileSystem)
        {
            this.fileSystem = fileSystem;
        }

        public async Task SendResult(FileRequest request, IFilePermissionService filePermissionService, CancellationToken cancellationToken, SendPart sendPart)
        {
            await sendPart("file", "application/octet-stream", null, async streamWriter =>
            {
                filePermissionService.AssertPermission(request.Path);
                using (Stream fileStream = fileSystem.File.OpenRead(request.Path))
                {
                    // Copying to BaseStream bypasses the writer's text encoding, so the bytes
                    // arrive unchanged. The copy stops when the request's token is cancelled, and
                    // the using block closes the file either way.
                    await fileStream.CopyToAsync(streamWriter.BaseStream, cancellationToken);
                }
            });
        }
    }
}

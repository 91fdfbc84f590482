/*
 * Answers whether a directory exists by writing True or False as a text part named directoryExist.
 */
using System.Globalization;
using System.IO.Abstractions;
using System.Threading;
using System.Threading.Tasks;
using Serilog;

namespace Taxation.Gateway.Agent.RequestHandling.File
{
    public class DirectoryExistResultSender : IFileResultSender
    {
        public const string ResultType = "directoryExist";
        private readonly IFileSystem fileSystem;

        public DirectoryExistResultSender(IFileSystem fileSystem)
        {
            this.fileSystem = fileSystem;
        }

        public async Task SendResult(FileRequest request, IFilePermissionService filePermissionService, CancellationToken cancellationToken, SendPart sendPart)
        {
            await sendPart(ResultType, "text/plain", null, async streamWriter =>
            {
                // The permission check runs inside the writer callback, so it happens only when
                // sendPart invokes the writer, and always before the directory is probed.
                filePermissionService.AssertPermission(request.Path);
                bool exists = fileSystem.Directory.Exists(request.Path);
                // bool.ToString gives the fixed text True or False, whatever the culture.
                await streamWriter.WriteAsync(exists.ToString(CultureInfo.InvariantCulture));
            });
        }
    }
}

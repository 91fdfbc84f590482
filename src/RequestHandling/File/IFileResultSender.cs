/*
 * Contract for sending a file request's result in parts through sendPart, given an
 * IFilePermissionService and a cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Taxation.Gateway.Agent.RequestHandling.File
{
    public interface IFileResultSender
    {
        Task SendResult(FileRequest request, IFilePermissionService filePermissionService, CancellationToken cancellationToken, SendPart sendPart);
    }
}

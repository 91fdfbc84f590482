/*
 * Declares how a command's results for a request go out through SendPart.
 */
using System.Data;
using System.Threading.Tasks;

namespace Taxation.Gateway.Agent.RequestHandling.Sql
{
    public interface ISqlResultSender
    {
        Task SendResult(string requestId, IDbCommand command, SendPart sendPart);
    }
}

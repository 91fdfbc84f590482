/*
 * JSON instructions for an info request, naming only its execution type.
 */
namespace Taxation.Gateway.Agent.RequestHandling.Info
{
    public class InfoRequest
    {
        public string ExecutionType { get; set; } = string.Empty;
    }
}

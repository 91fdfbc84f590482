/*
 * JSON instructions for a file request; ExecutionType selects the result sender.
 */
namespace Taxation.Gateway.Agent.RequestHandling.File
{
    public class FileRequest
    {
        public string ExecutionType { get; set; } = string.Empty;
        public string? Path { get; set; }
        public string? FilterPattern { get; set; }
    }
}

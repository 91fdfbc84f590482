namespace Taxation.Gateway.Agent.RequestHandling.File
{
    public interface IFilePermissionService
    {
        /// <summary>
        /// Throws UnauthorizedAccessException when the path may not be used.
        /// </summary>
        void AssertPermission(string path);
    }
}

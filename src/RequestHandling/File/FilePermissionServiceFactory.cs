/*
 * Delegate type that builds an IFilePermissionService from a data source's FileAccess paths.
 */
using Taxation.Gateway.Agent.DataSources;

namespace Taxation.Gateway.Agent.RequestHandling.File
{
    public delegate IFilePermissionService FilePermissionServiceFactory(FileAccess fileAccess);
}

/*
 * Names the two authentication choices; Windows is the default, value 0.
 */
namespace Taxation.Gateway.Agent.Pages
{
    public enum AuthenticationType
    {
        Windows,
        SqlServer
    }
}

/*
 * Data source fields bound from the form; the nested database and file-access models start
 * non-null, so binding and validators can reach them.
 */
namespace Taxation.Gateway.Agent.Pages
{
    public class DataSourceInputModel
    {
        public DatabaseInputModel Database { get; set; } = new DatabaseInputModel();

        public string PairingKey { get; set; }

        public string Name { get; set; }

        public FileAccessInputModel FileAccess { get; set; } = new FileAccessInputModel();
    }
}

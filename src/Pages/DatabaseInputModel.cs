/*
 * Database connection fields bound from the form; Username and Password matter only for SQL Server
 * authentication, and Edit fills PasswordHidden with the stored password.
 */
using Microsoft.Extensions.Configuration;
using System.ComponentModel.DataAnnotations;

namespace Taxation.Gateway.Agent.Pages
{
    public class DatabaseInputModel
    {
        public string Host { get; set; }

        public string DefaultDatabase { get; set; }

        [EnumDataType(typeof(AuthenticationType))]
        public AuthenticationType AuthenticationType { get; set; }

        public string Username { get; set; }

        public string Password { get; set; }

        public string PasswordHidden { get; set; }
    }
}

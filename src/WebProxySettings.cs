/*
 * Holds proxy settings (host, port, schema, user name, password) and turns them into a proxy
 * address string and a NetworkCredential. The single-string constructor parses a whole proxy URI,
 * splitting off credentials, schema and port, then validates. The four-part constructor takes the
 * pieces directly, then validates and builds credentials. Password is stored as the output of
 * Encrypt with a fixed key container name and passed through Decrypt only when the address or
 * credentials are built. ToString masks the credentials, while GetProxyAddress includes them
 * percent-escaped.
 */
using System;
using System.Net;
using Newtonsoft.Json;

namespace Taxation.Gateway.Agent
{
    public class WebProxySettings
    {
        /// <summary>
        /// Name handed to every Encrypt and Decrypt call on Password.
        /// </summary>
        private const string KeyContainerName = "ZendeNexCloudAgentKeyContainer";

        public WebProxySettings(string proxyUri)
        {
            if (string.IsNullOrWhiteSpace(proxyUri))
            {
                return;
            }
            this.Url = proxyUri;
            ParseCredentials();
            ParseSchema();
        }

        /// <summary>
        /// Leaves all properties null for filling afterwards, as by Json.NET; GetCredentials then
        /// builds credentials on demand.
        /// </summary>
        public WebProxySettings()
        {
        }

        /// <summary>
        /// Url may still carry a scheme, which ParseSchema strips before Validate; a missing or
        /// non-numeric port throws.
        /// </summary>
        public WebProxySettings(string url, string port, string username, string password)
        {
            Url = url;
            Port = port;
            Username = username;
            Password = string.IsNullOrWhiteSpace(password) ? null : password.Encrypt(KeyContainerName);
            ParseSchema();
            Validate();
            SetCredentials();
        }

        [JsonIgnore]
        public bool ProxyIsProvided => !string.IsNullOrWhiteSpace(Url);
        [JsonIgnore]
        private ICredentials Credentials { get; set; }
        /// <summary>
        /// Builds credentials on first call when absent; the result stays null when there is no
        /// proxy or the user name or password is blank.
        /// </summary>
        public ICredentials GetCredentials()
        {
            if (this.Credentials is null)
            {
                SetCredentials();
            }

            return this.Credentials;
        }

        public override string ToString()
        {
            // Shows ****:****@ instead of the credentials, and only when both are set.
            var username = !string.IsNullOrWhiteSpace(Username) && !string.IsNullOrWhiteSpace(Password) ? "****:****@" : string.Empty;
            var url = string.IsNullOrWhiteSpace(Url) ? string.Empty : Url;
            var port = !string.IsNullOrWhiteSpace(Port) ? ":" + Port : string.Empty;
            var schema = !string.IsNullOrWhiteSpace(Schema) ? Schema + "://" : string.Empty;

            return $"{schema}{username}{url}{port}";
        }

        public string GetProxyAddress()
        {
            // Decrypts the password and percent-escapes both parts so that characters like @ or :
            // cannot break the authority; for example, p@ss becomes p%40ss.
            var username = !string.IsNullOrWhiteSpace(Username) && !string.IsNullOrWhiteSpace(Password) ? $"{Uri.EscapeDataString(Username)}:{Uri.EscapeDataString(Password.Decrypt(KeyContainerName))}@" : string.Empty;
            var url = string.IsNullOrWhiteSpace(Url) ? string.Empty : Url;
            var port = !string.IsNullOrWhiteSpace(Port) ? ":" + Port : string.Empty;
            var schema = !string.IsNullOrWhiteSpace(Schema) ? Schema + "://" : string.Empty;

            return $"{schema}{username}{url}{port}";
        }

        /// <summary>
        /// Accepts either a bare IPv4 or IPv6 host or a Url that forms an absolute http or https
        /// URI with Schema, which defaults to http. After that, Port must be present and parse as
        /// an int.
        /// </summary>
        private void Validate()
        {
            var urlType = Uri.CheckHostName(Url);

            var urlIsIpAddress = urlType == UriHostNameType.IPv4 || urlType == UriHostNameType.IPv6;

            var schema = string.IsNullOrWhiteSpace(Schema) ? "http" : Schema;
            var fullAddress = $"{schema}://{Url}";
            var validAbsoluteUri = Uri.TryCreate(fullAddress,UriKind.Absolute, out var uri) &&
                (uri.Scheme == Uri.UriSchemeHttp || (uri.Scheme == Uri.UriSchemeHttps));

            if (!urlIsIpAddress && !validAbsoluteUri)
            {
                throw new InvalidProxySettingsException("Invalid Proxy Uri provided");
            }

            if (string.IsNullOrWhiteSpace(Port))
            {
                throw new InvalidProxySettingsException("Port is required");
            }

            if (!string.IsNullOrWhiteSpace(Port) && !int.TryParse(Port, out _))
            {
                throw new InvalidProxySettingsException("Invalid port provided: " + Port);
            }
        }

        /// <summary>
        /// Rejects backslashes. When no Schema is set yet and Url still holds "://", Uri splits it
        /// into scheme and host; any port in Url is dropped, not copied to Port.
        /// </summary>
        private void ParseSchema()
        {
            if (string.IsNullOrWhiteSpace(Url))
            {
                return;
            }
            if (Url.Contains("\\"))
            {
                throw new InvalidProxySettingsException("Invalid schema");
            }
            if (string.IsNullOrWhiteSpace(Schema) && Url.Contains("://"))
            {
                var uri = new Uri(Url);
                Url = uri.Host;
                Schema = uri.Scheme;
            }
        }
        
        private void ParseCredentials()
        {
            // Splits on the last "@", as the host never holds one, so a password may contain "@".
            var lastAt = Url.LastIndexOf('@');
            // Two parts when an "@" exists, otherwise null.
            var credsAndAddress = lastAt >= 0 ? new[] { Url.Substring(0, lastAt), Url.Substring(lastAt + 1) } : null;

            if (credsAndAddress == null)
            {
                SetUrlAndPort();
                Validate();
                return;
            }

            if (credsAndAddress[0].Contains("://"))
            {
                var protocolSplit = credsAndAddress[0].Split("://");
                Schema = protocolSplit[0];
                Url = credsAndAddress[1];
                credsAndAddress[0] = protocolSplit[1];
                SetUrlAndPort();
            }
            else if (credsAndAddress.Length > 1 && credsAndAddress[1].Contains("://"))
            {
                // Only the text after "://" is kept; this scheme is not stored in Schema.
                var protocolSplit = credsAndAddress[1].Split("://");
                Url = protocolSplit[1];
                SetUrlAndPort();
            }
            else if (credsAndAddress.Length > 1 && !credsAndAddress[1].Contains("://"))
            {
                // No scheme anywhere, so the part after "@" is host[:port].
                Url = credsAndAddress[1];
                SetUrlAndPort();
            }
            else
            {
                SetUrlAndPort(credsAndAddress[1]);
            }

            // An unescaped ':' in the password gives three parts and leaves Username and Password
            // unset; %3A is decoded only after this split.
            var usernamePassword = credsAndAddress[0].Split(":");
            if (usernamePassword.Length == 2)
            {
                Username = Uri.UnescapeDataString(usernamePassword[0]);
                Password = Uri.UnescapeDataString(usernamePassword[1]);
                // Credentials are built from the percent-decoded values before encryption, because
                // Password is overwritten next.
                Credentials = new NetworkCredential(Username, Password);
                Password = Password.Encrypt(KeyContainerName);
            }

            Validate();
        }

        private void SetUrlAndPort(string uri = null)
        {
            uri ??= Url;
            if (uri.Contains("://"))
            {
                var protocolSplit = uri.Split("://");
                if (protocolSplit.Length == 2)
                {
                    uri = protocolSplit[1];
                    Schema = protocolSplit[0];
                }
                else
                {
                    // When "://" appears more than once, only the text before the first one is
                    // kept.
                    uri = protocolSplit[0];
                }
            }

            var hostPortSplit = uri.Split(":");
            if (hostPortSplit.Length == 2)
            {
                Url = hostPortSplit[0];
                Port = hostPortSplit[1];
            }
            else
            {
                Url = hostPortSplit[0];
                Port = string.Empty;
            }
        }

        /// <summary>
        /// Decrypts the stored password into a NetworkCredential; leaves Credentials untouched when
        /// there is no proxy or either part is blank.
        /// </summary>
        private void SetCredentials()
        {
            if (!this.ProxyIsProvided)
            {
                return;
            }

            if (!string.IsNullOrWhiteSpace(Username) && !string.IsNullOrWhiteSpace(Password))
            {
                Credentials = new NetworkCredential(Username, Password.Decrypt(KeyContainerName));
            }
        }
        
        /// <summary>
        /// After parsing, this holds only the host; scheme and port live in Schema and Port.
        /// </summary>
        public string Url { get; set; }
        public string Port { get; set; }
        public string Username { get; set; }
        /// <summary>
        /// Both constructors store the Encrypt output here, and readers Decrypt it, so a value set
        /// directly must already be in that form.
        /// </summary>
        public string Password { get; set; }
        public string Schema { get; set; }
    }
}

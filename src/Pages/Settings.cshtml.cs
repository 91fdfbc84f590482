/*
 * Shows and saves the agent's web proxy settings, kept in Configuration/agent.json beside the
 * running executable. GET reads the file and fills the form without exposing the password, only
 * whether one is set. POST builds new settings from the form, fills a blank password from the file
 * and rewrites the whole file with the agent id, proxy settings and urls value.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace Taxation.Gateway.Agent.Pages
{
    public class SettingsModel : PageModel
    {
        private readonly AgentSettings agentSettings;
        private readonly IConfiguration configuration;
        /// <summary>
        /// Holds the settings built during OnPost for StoreAgentSettings, which adjusts the
        /// password on it before saving.
        /// </summary>
        private WebProxySettings proxySettings;

        public SettingsModel(AgentSettings agentSettings, IConfiguration configuration)
        {
            this.agentSettings = agentSettings;
            this.configuration = configuration;
        }

        [BindProperty]
        public WebProxySettingsInputModel ProxySettings { get; set; }

        public bool Success { get; set; }

        public void OnGet()
        {
            proxySettings = ReadProxySettingsFromFile();

            if (proxySettings != null)
            {
                string schema = !string.IsNullOrWhiteSpace(proxySettings.Schema) ? proxySettings.Schema + "://" : string.Empty;
                ProxySettings = new WebProxySettingsInputModel
                {
                    Url = $"{schema}{proxySettings.Url}",
                    Port = proxySettings.Port,
                    Username = proxySettings.Username,
                    PasswordIsSet = !string.IsNullOrWhiteSpace(proxySettings.Password),
                    Enabled = proxySettings.ProxyIsProvided
                };
            }
            else
            {
                ProxySettings = new WebProxySettingsInputModel
                {
                    PasswordIsSet = false,
                    Enabled = false
                };
            }
        }

        public ActionResult OnPost()
        {
            try
            {
                if (ProxySettings.Enabled)
                {
                    proxySettings = new WebProxySettings(ProxySettings.Url, ProxySettings.Port, ProxySettings.Username, ProxySettings.Password);
                }
                else
                {
                    // A disabled proxy is stored as empty settings, which are written as null
                    // below when ProxyIsProvided is false.
                    proxySettings = new WebProxySettings();
                }
                // Computed before saving, so StoreAgentSettings can tell that the form left the
                // password blank.
                ProxySettings.PasswordIsSet = !string.IsNullOrWhiteSpace(proxySettings.Password);

                StoreAgentSettings();
            }
            catch (InvalidProxySettingsException e)
            {
                ViewData["ErrorMessage"] = e.Message;
                Success = false;
            }

            return Page();
        }

        private static string GetRootPath()
        {
            // Uses the executable's folder rather than the working directory, so the file is found
            // however the process was started.
            var execPath = Process.GetCurrentProcess().MainModule.FileName;
            return Path.GetDirectoryName(execPath);
        }

        private void StoreAgentSettings()
        {
            try
            {
                string configPath = Path.Join(GetRootPath(), "Configuration");
                string configFilePath = Path.Join(configPath, "agent.json");

                var proxySettings = ReadProxySettingsFromFile();
                // Enabled with a blank password keeps the password already in the file, so it need
                // not be retyped on every save.
                if (ProxySettings.Enabled && !ProxySettings.PasswordIsSet && string.IsNullOrWhiteSpace(ProxySettings.Password))
                {
                    this.proxySettings.Password = proxySettings != null && !string.IsNullOrWhiteSpace(proxySettings.Password) ? proxySettings.Password : null;
                }
                // A password without a username is dropped.
                if (string.IsNullOrWhiteSpace(this.proxySettings.Username) && !string.IsNullOrWhiteSpace(this.proxySettings.Password))
                {
                    this.proxySettings.Password = null;
                }

                // Rebuilt from scratch: only the agent id, the proxy settings and the current urls
                // value are written, so any other keys in agent.json are not kept.
                var newJsonObj = new Dictionary<string, object> {
                {
                    "Agent",
                        new Dictionary<string, object>
                        {
                            { "Id", agentSettings.Id},
                            { "WebProxySettings", this.proxySettings.ProxyIsProvided ? this.proxySettings : null }
                        }
                },
                {
                    "urls", this.configuration.GetSection("urls").Value
                }
                };
                string settingsJson = JsonConvert.SerializeObject(newJsonObj, Formatting.Indented);
                System.IO.File.WriteAllText(configFilePath, settingsJson);
                Success = true;
                // Reflects the password actually saved, which may come from the file rather than
                // the form.
                ProxySettings.PasswordIsSet = !string.IsNullOrWhiteSpace(this.proxySettings.Password);
            }
            catch (InvalidProxySettingsException e)
            {
                ViewData["ErrorMessage"] = e.Message;
                Success = false;
            }
        }

        /// <summary>
        /// Expects agent.json to exist with an Agent object; a missing WebProxySettings section
        /// yields empty settings rather than null.
        /// </summary>
        private WebProxySettings ReadProxySettingsFromFile()
        {
            string configPath = Path.Join(GetRootPath(), "Configuration");
            string configFilePath = Path.Join(configPath, "agent.json");

            string currentConfigText = System.IO.File.ReadAllText(configFilePath);
            var jsonObj = JObject.Parse(currentConfigText);
            if (jsonObj["Agent"]["WebProxySettings"] != null)
                return jsonObj["Agent"]["WebProxySettings"].ToObject<WebProxySettings>();
            return new WebProxySettings();
        }

        /// <summary>
        /// Form model; Password is never filled on GET, so PasswordIsSet is how the page knows a
        /// password is stored.
        /// </summary>
        public class WebProxySettingsInputModel
        {
            public string Url { get; set; }

            public string Port { get; set; }

            public string Username { get; set; }

            public string Password { get; set; }

            public string Schema { get; set; }

            public bool PasswordIsSet { get; set; }

            public bool Enabled { get; set; }
        }
    }
}

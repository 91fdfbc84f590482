using System;
using System.Net;
using Xunit;

namespace Taxation.Gateway.Agent.Tests
{
    public class WebProxySettingsTests
    {
        [Fact]
        public void AProxyAddressGivesItsPartsAndPercentDecodedCredentials()
        {
            var settings = new WebProxySettings("http://proxy%20user:p@ss%23word@proxy.example:8080");

            NetworkCredential credential = settings.GetCredentials().GetCredential(new Uri("http://proxy.example:8080"), "Basic");
            Assert.Equal(("http", "proxy.example", "8080"), (settings.Schema, settings.Url, settings.Port));
            Assert.Equal(("proxy user", "p@ss#word"), (credential.UserName, credential.Password));
            Assert.Equal("http://proxy%20user:p%40ss%23word@proxy.example:8080", settings.GetProxyAddress());
        }
    }
}

/*
 * Holds the endpoint URL, agent id and authentication settings for the REST web service, and fixes
 * its protocol to REST.
 */
using System.Text.Json.Nodes;

namespace QuariTro
{
    public class RESTSettings : IWebServiceSettings
    {
        public IWebServiceSettings.WebServiceProtocol Protocol { get; set; }
        public IAuthenticationSettings AuthenticationSettings { get; set;  }
        public string AgentId { get; set; }
        public string URL { get; set; }
        public RESTSettings(string url, string agentId, IAuthenticationSettings settings)
        {
            URL = url;
            AgentId = agentId;
            Protocol = IWebServiceSettings.WebServiceProtocol.REST;
            // Each case checks that the object matches its declared Type, and a mismatch throws. A
            // type not listed leaves AuthenticationSettings null.
            switch (settings.Type)
            {
                case IAuthenticationSettings.AuthorizationType.NTLM: 
                    AuthenticationSettings = (NTLMSettings)settings;
                    break;
                case IAuthenticationSettings.AuthorizationType.Oauth:
                    AuthenticationSettings = (OAuthSettings)settings;
                    break;
                case IAuthenticationSettings.AuthorizationType.Basic:
                    AuthenticationSettings = (BasicSettings)settings;
                    break;
            }
        }

        public override string ToString()
        {
            // Embeds the authentication settings using their own ToString.
            return $"Url: {URL} AgentId: {AgentId} Protocol: {Protocol} Authentication: {AuthenticationSettings}";
        }
    }
}

/*
 * Turns the stored Settings into the web service settings objects used by QuariTro. The protocol
 * picks SOAP or REST settings, and both get the same authentication object. The authorization type
 * picks Basic, NTLM or OAuth for that object, and only OAuth also takes the token URL.
 */
using AvaloniaCrossPlatform.Models;
using QuariTro;

namespace AvaloniaCrossPlatform.Helpers
{
    internal class SettingsFactory
    {
        public static IWebServiceSettings GetWebServiceSettings(Settings settings)
        {
            switch (settings.WebServiceProtocol)
            {
                case IWebServiceSettings.WebServiceProtocol.SOAP:
                    return new SOAPSettings(settings.WebServiceURL, settings.QuarevelUserName, GetAuthenticationSettings(settings));
                case IWebServiceSettings.WebServiceProtocol.REST:
                    return new RESTSettings(settings.WebServiceURL, settings.QuarevelUserName, GetAuthenticationSettings(settings));
                // An unmatched protocol returns null without building any authentication settings.
                default:
                    return null;
            }
        }

        private static IAuthenticationSettings GetAuthenticationSettings(Settings settings)
        {
            switch (settings.AuthorizationType)
            {
                case IAuthenticationSettings.AuthorizationType.Basic:
                    return new BasicSettings(settings.WebServiceUserName, settings.WebServicePassword);
                case IAuthenticationSettings.AuthorizationType.NTLM:
                    return new NTLMSettings(settings.WebServiceUserName, settings.WebServicePassword);
                case IAuthenticationSettings.AuthorizationType.Oauth:
                    return new OAuthSettings(settings.WebServiceUserName, settings.WebServicePassword, settings.WebServiceTokenURL);
                // An unmatched authorization type gives null authentication inside an otherwise
                // built service settings object.
                default:
                    return null;
            }
        }
    }
}

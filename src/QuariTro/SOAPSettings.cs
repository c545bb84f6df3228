/*
 * Holds the endpoint URL, agent id and authentication settings that the SOAP client reads on each
 * request, with Protocol fixed to SOAP by the constructor.
 */
namespace QuariTro
{
  public class SOAPSettings : IWebServiceSettings
  {
    public IWebServiceSettings.WebServiceProtocol Protocol { get; set; }
    public IAuthenticationSettings AuthenticationSettings { get; set; }
    public string AgentId { get; set; }
    public string URL { get; set; }

    public SOAPSettings(string url, string agentId, IAuthenticationSettings settings)
    {
      this.URL = url;
      this.AgentId = agentId;
      this.Protocol = IWebServiceSettings.WebServiceProtocol.SOAP;

      // A type not listed here leaves AuthenticationSettings null.
      switch (settings.Type)
      {
        // Each cast must match the reported Type, so an object whose Type says NTLM but is another
        // class throws InvalidCastException here.
        case IAuthenticationSettings.AuthorizationType.NTLM:
          this.AuthenticationSettings = (NTLMSettings)settings;
          break;

        case IAuthenticationSettings.AuthorizationType.Oauth:
          this.AuthenticationSettings = (OAuthSettings)settings;
          break;

        case IAuthenticationSettings.AuthorizationType.Basic:
          this.AuthenticationSettings = (BasicSettings)settings;
          break;
      }
    }
  }
}

/*
 * Web-service connection settings: endpoint URL, agent id, authentication settings, and whether
 * the service uses SOAP or REST.
 */
namespace QuariTro
{
  public interface IWebServiceSettings
  {
    IWebServiceSettings.WebServiceProtocol Protocol { get; set; }
    IAuthenticationSettings AuthenticationSettings { get; set; }
    string AgentId { get; set; }
    string URL { get; set; }

    public enum WebServiceProtocol
    {
      SOAP,
      REST
    }
  }
}

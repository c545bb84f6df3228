/*
 * Talks to a SOAP endpoint for the check-out and check-in cycle. Each public method fills an
 * envelope with the guid and Settings.AgentId and posts it through PostSoapRequest, which gets a
 * new authenticated HttpClient from GetClient. The method then logs the raw body as a Debug
 * notification and sends any status other than 200 to HandleError. On 200, RequestCheckOut,
 * RequestCheckIn and ConfirmCheckIn cut the payload out of return_value, while ConfirmCheckOut and
 * UploadImage return the whole body. The only state is the settings object fixed at construction.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Security;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Xml;

namespace QuariTro
{
  internal class SOAP : IWebService
  {
    /// <summary>
    /// Holds the URL, AgentId and AuthenticationSettings that every call reads.
    /// </summary>
    private SOAPSettings Settings;

    public SOAP(IWebServiceSettings settings)
    {
      // Throws InvalidCastException unless the caller passes a SOAPSettings; WebServiceHelper
      // builds one before it constructs this class.
      Settings = (SOAPSettings)settings;
    }

    #region RequestCheckOut
    public async Task<WebServiceResponse> RequestCheckOut(string guid)
    {
      // The operation element inside Body names the call; input carries the guid and clientId
      // carries the agent id.
      string soapString = $@"<?xml version=""1.0"" encoding=""utf-8""?>
          <soap:Envelope xmlns:soap=""http://schemas.xmlsoap.org/soap/envelope/"" xmlns:urn=""urn:microsoft-dynamics-schemas/codeunit/ConnectorService"">
              <soap:Body>
                  <urn:RequestCheckOut>
                    <urn:input>{guid}</urn:input>
                    <urn:clientId>{Settings.AgentId}</urn:clientId>
                  </urn:RequestCheckOut>
              </soap:Body>
          </soap:Envelope>";

      // The using declaration disposes the response when the method returns, after its body has
      // been read.
      using var response = await PostSoapRequest(Settings.URL, soapString);
      string content = await response.Content.ReadAsStringAsync();

      // The body is logged before the status check, so error bodies are logged as well.
      Notify.Send(this, new(NotifyType.Debug, content));

      // Only exactly 200 counts as success; any other code, other 2xx codes included, goes to
      // HandleError.
      if (response.StatusCode == HttpStatusCode.OK)
      {
        // The service returns its result HTML-encoded inside return_value, so it is decoded first
        // and then cut out by string splitting. For example, "&lt;quarevel&gt;" becomes "<quarevel>". A
        // 200 body must contain return_value, or parts[1] throws.
        string[] parts = HttpUtility.HtmlDecode(content).Split("<return_value>");
        // Only the text between the first return_value pair is kept: "<a><return_value> <x/>
        // </return_value></a>" gives "<x/>".
        string xmlString = parts[1].Split("</return_value>")[0].Trim();

        return new() { OK = true, Content = xmlString };
      }

      return HandleError(content);
    }
    #endregion

    #region ConfirmCheckOut
    public async Task<WebServiceResponse> ConfirmCheckOut(string guid)
    {
      string soapString = $@"<?xml version=""1.0"" encoding=""utf-8""?>
          <soap:Envelope xmlns:soap=""http://schemas.xmlsoap.org/soap/envelope/"" xmlns:urn=""urn:microsoft-dynamics-schemas/codeunit/ConnectorService"">
              <soap:Body>
                  <urn:ConfirmCheckOut>
                    <urn:input>{guid}</urn:input>
                    <urn:clientId>{Settings.AgentId}</urn:clientId>
                  </urn:ConfirmCheckOut>
              </soap:Body>
          </soap:Envelope>";

      using var response = await PostSoapRequest(Settings.URL, soapString);
      string content = await response.Content.ReadAsStringAsync();

      Notify.Send(this, new(NotifyType.Debug, content));

      // Unlike RequestCheckOut, this returns the whole envelope unparsed; WebServiceHelper reads
      // only OK from it.
      if (response.StatusCode == HttpStatusCode.OK)
      {
        return new WebServiceResponse() { OK = true, Content = content };
      }
      else
      {
        return HandleError(content);
      }
    }
    #endregion

    #region RequestCheckin
    public async Task<WebServiceResponse> RequestCheckIn(string guid)
    {
      string soapString = $@"<?xml version=""1.0"" encoding=""utf-8""?>
          <soap:Envelope xmlns:soap=""http://schemas.xmlsoap.org/soap/envelope/"" xmlns:urn=""urn:microsoft-dynamics-schemas/codeunit/ConnectorService"">
              <soap:Body>
                  <urn:RequestCheckIn>
                    <urn:input>{guid}</urn:input>
                    <urn:clientId>{Settings.AgentId}</urn:clientId>
                  </urn:RequestCheckIn>
              </soap:Body>
          </soap:Envelope>";

      using var response = await PostSoapRequest(Settings.URL, soapString);
      string content = await response.Content.ReadAsStringAsync();

      Notify.Send(this, new(NotifyType.Debug, content));

      if (response.StatusCode == HttpStatusCode.OK)
      {
        // Same return_value extraction as RequestCheckOut, so a 200 body must contain that element
        // here too.
        string[] parts = HttpUtility.HtmlDecode(content).Split("<return_value>");
        string xmlString = parts[1].Split("</return_value>")[0].Trim();

        return new() { OK = true, Content = xmlString };
      }
      else
      {
        return HandleError(content);
      }
    }
    #endregion

    #region UploadImage
    public async Task<WebServiceResponse> UploadImage(string guid, string name, string pageText, string payload)
    {
      // name and pageText go through SecurityElement.Escape, which turns <, >, &, quotes and
      // apostrophes into entities, so "A&B" becomes "A&amp;B"; guid, AgentId and payload are
      // inserted as given.
      string soapString = $@"<?xml version=""1.0"" encoding=""utf-8""?>
          <soap:Envelope xmlns:soap=""http://schemas.xmlsoap.org/soap/envelope/"" xmlns:urn=""urn:microsoft-dynamics-schemas/codeunit/ConnectorService"">
              <soap:Body>
                  <urn:UploadImage>
                    <urn:input>{guid}</urn:input>
                    <urn:clientId>{Settings.AgentId}</urn:clientId>
                    <urn:name>{SecurityElement.Escape(name)}</urn:name>
                    <urn:pageText>{SecurityElement.Escape(pageText)}</urn:pageText>
                    <urn:payload>{payload}</urn:payload>
                  </urn:UploadImage>
              </soap:Body>
          </soap:Envelope>";

      using var response = await PostSoapRequest(Settings.URL, soapString);
      string content = await response.Content.ReadAsStringAsync();
      Notify.Send(this, new(NotifyType.Debug, content));

      if (response.StatusCode == HttpStatusCode.OK)
      {
        // The raw envelope is returned, as in ConfirmCheckOut.
        return new() { OK = true, Content = content };
      }
      else
      {
        return HandleError(content);
      }
    }
    #endregion

    #region ConfirmCheckIn
    public async Task<WebServiceResponse> ConfirmCheckIn(string guid)
    {
      string soapString = $@"<?xml version=""1.0"" encoding=""utf-8""?>
          <soap:Envelope xmlns:soap=""http://schemas.xmlsoap.org/soap/envelope/"" xmlns:urn=""urn:microsoft-dynamics-schemas/codeunit/ConnectorService"">
              <soap:Body>
                  <urn:ConfirmCheckIn>
                    <urn:input>{guid}</urn:input>
                    <urn:clientId>{Settings.AgentId}</urn:clientId>
                  </urn:ConfirmCheckIn>
              </soap:Body>
          </soap:Envelope>";

      using var response = await PostSoapRequest(Settings.URL, soapString);
      string content = await response.Content.ReadAsStringAsync();

      Notify.Send(this, new(NotifyType.Debug, content));

      if (response.StatusCode == HttpStatusCode.OK)
      {
        // ConfirmCheckIn also extracts return_value, although WebServiceHelper keeps only OK.
        string[] parts = HttpUtility.HtmlDecode(content).Split("<return_value>");
        string xmlString = parts[1].Split("</return_value>")[0].Trim();

        return new() { OK = true, Content = xmlString };
      }
      else
      {
        return HandleError(content);
      }
    }
    #endregion

    #region Helper
    private async Task<HttpResponseMessage> PostSoapRequest(string url, string xmlString)
    {
      // The client is disposed when this method returns; PostAsync buffers the whole body by
      // default, so callers can still read the response afterwards.
      using var client = await GetClient(url);
      // Ten minutes; this is set before the first request because HttpClient refuses changes to
      // Timeout once a request has started.
      client.Timeout = new TimeSpan(0, 10, 0);
      var content = new StringContent(xmlString, Encoding.UTF8, "text/xml");
      // The same SOAPAction value is sent for all five operations.
      content.Headers.Add("SOAPAction", "http://tempuri.org/temp");

      return await client.PostAsync(url, content);
    }

    /// <summary>
    /// A non-200 body is parsed as XML and the first faultstring becomes the message, or "Unknown
    /// error" if there is none, as it is for a body that is not XML.
    /// </summary>
    private WebServiceResponse HandleError(string content)
    {
      string errorMessage = "Unknown error";
      XmlDocument doc = new();
      try
      {
        doc.LoadXml(content);
      }
      catch (XmlException)
      {
        // A body that is empty or not XML, such as an HTML error page, ends here.
        return new() { OK = false, Content = errorMessage };
      }

      // Searches the whole document for elements named faultstring without a prefix.
      XmlNodeList elemList = doc.GetElementsByTagName("faultstring");

      if (elemList != null && elemList.Count > 0)
      {
        // Only the first faultstring is used.
        errorMessage = elemList[0].InnerText;
      }
      return new() { OK = false, Content = errorMessage };
    }

    /// <summary>
    /// Builds a new HttpClient for each request, with credentials chosen by
    /// AuthenticationSettings.Type. The caller disposes it.
    /// </summary>
    private async Task<HttpClient> GetClient(string url)
    {
      // Oauth and Basic use this default client; NTLM replaces it with one built on a credential
      // handler.
      HttpClient client = new();
      var type = Settings.AuthenticationSettings.Type;
      switch (type)
      {
        case IAuthenticationSettings.AuthorizationType.NTLM:
          // Each cast in this switch throws InvalidCastException if the settings object does not
          // match its Type.
          NTLMSettings ntlmSettings = (NTLMSettings)Settings.AuthenticationSettings;
          // The credential applies only to this URI with the NTLM scheme.
          var credentialsCache = new CredentialCache{
              { new Uri(url), "NTLM", new NetworkCredential(ntlmSettings.Username, ntlmSettings.Password)}
          };
          client = new(new HttpClientHandler
          {
            Credentials = credentialsCache,
            PreAuthenticate = true
          });
          break;

        case IAuthenticationSettings.AuthorizationType.Oauth:
          // GetClient runs for every request, so the token is fetched each time before the call is
          // sent, and a failure here surfaces from PostSoapRequest.
          var bearerToken = await ((OAuthSettings)Settings.AuthenticationSettings).GetBearerToken();
          client.DefaultRequestHeaders.Add("Authorization", "Bearer " + bearerToken);
          break;

        default:
          // Basic and any other type read Username and Password through BasicSettings. For example,
          // "user:pw" gives the header "Basic dXNlcjpwdw==".
          BasicSettings basicSettings = (BasicSettings)Settings.AuthenticationSettings;
          string byteString = basicSettings.Username + ":" + basicSettings.Password;
          var byteArray = Encoding.UTF8.GetBytes(byteString);
          string credentials = "Basic " + Convert.ToBase64String(byteArray);
          client.DefaultRequestHeaders.Add("Authorization", credentials);
          break;
      }

      return client;
    }

    #endregion
  }
}

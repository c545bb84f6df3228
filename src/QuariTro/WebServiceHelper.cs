/*
 * The constructor and UpdateSettings both run GenerateSettings before Init, because Init picks
 * SOAP or REST from the settings that GenerateSettings has just stored. Request calls give content
 * parsed from XML or JSON on success, or an Error content carrying the failure message. Confirm
 * calls report only whether the service accepted them, and UploadImage returns the raw response.
 */
using System.Xml;

namespace QuariTro
{
  /// <summary>
  /// Wraps the active IWebService and turns its responses into QuarevelContent or bool, depending on
  /// the protocol.
  /// </summary>
  internal class WebServiceHelper
  {
    private IWebService WebService;
    private IWebServiceSettings WebServiceSettings;

    #region Init
    public WebServiceHelper(IWebServiceSettings settings)
    {
      WebServiceSettings = GenerateSettings(settings);

      Notify.Send(this, new(NotifyType.Debug, $"WebServiceHelper: {settings}"));

      Init();
    }
    /// <summary>
    /// Copies URL, AgentId and AuthenticationSettings into a new SOAPSettings or RESTSettings, so
    /// SOAP's cast to SOAPSettings holds whichever implementation the caller passed; any other
    /// protocol gives null.
    /// </summary>
    private IWebServiceSettings GenerateSettings(IWebServiceSettings settings)
    {
      switch (settings.Protocol)
      {
        case IWebServiceSettings.WebServiceProtocol.SOAP:
          return new SOAPSettings(settings.URL, settings.AgentId, settings.AuthenticationSettings);
        case IWebServiceSettings.WebServiceProtocol.REST:
          return new RESTSettings(settings.URL, settings.AgentId, settings.AuthenticationSettings);
      }

      return null;
    }
    private void Init()
    {
      switch (WebServiceSettings.Protocol)
      {
        case IWebServiceSettings.WebServiceProtocol.SOAP:
          WebService = new SOAP(WebServiceSettings);
          break;
        case IWebServiceSettings.WebServiceProtocol.REST:
          WebService = new REST(WebServiceSettings);
          break;
      }
    }

    /// <summary>
    /// Replaces both the settings and the client; the previous client is dropped.
    /// </summary>
    public void UpdateSettings(IWebServiceSettings settings)
    {
      WebServiceSettings = GenerateSettings(settings);
      Init();
    }
    #endregion

    #region Quarevel
    public async Task<QuarevelContent> RequestCheckOut(string guid)
    {
      var response = await WebService.RequestCheckOut(guid);

      if (response.OK)
      {
        switch (WebServiceSettings.Protocol)
        {
          case IWebServiceSettings.WebServiceProtocol.SOAP:
            XmlDocument xmlDoc = new();
            // Content here is the text SOAP cut out of return_value, and it must be well-formed
            // XML or LoadXml throws.
            xmlDoc.LoadXml(response.Content);
            return new QuarevelContent(xmlDoc);
          case IWebServiceSettings.WebServiceProtocol.REST:
            // The REST response content must parse as a JSON object; AsObject throws otherwise.
            return new QuarevelContent(System.Text.Json.Nodes.JsonNode.Parse(response.Content).AsObject());
        }
      }

      // On failure, Information takes the message the client returned, such as a faultstring, and
      // Updated is set to local time.
      return new QuarevelContent() { Status = QuarevelEnum.ContentStatus.Error, Guid = guid, Updated = DateTime.Now, Information = response.Content };
    }

    public async Task<bool> ConfirmCheckOut(string guid)
    {
      var response = await WebService.ConfirmCheckOut(guid);

      // The response content is discarded; callers get only the success flag.
      return response.OK;
    }

    public async Task<QuarevelContent> RequestCheckIn(string guid)
    {
      var response = await WebService.RequestCheckIn(guid);

      if (response.OK)
      {
        switch (WebServiceSettings.Protocol)
        {
          case IWebServiceSettings.WebServiceProtocol.SOAP:
            XmlDocument xmlDoc = new();
            xmlDoc.LoadXml(response.Content);
            return new QuarevelContent(xmlDoc);
          case IWebServiceSettings.WebServiceProtocol.REST:
            return new QuarevelContent(System.Text.Json.Nodes.JsonNode.Parse(response.Content).AsObject());
        }
      }

      return new QuarevelContent() { Status = QuarevelEnum.ContentStatus.Error, Guid = guid, Updated = DateTime.Now, Information = response.Content };
    }

    public async Task<WebServiceResponse> UploadImage(string guid, string identifier, string pageText, string payload)
    {
      // The response is passed through unchanged, so callers see Content as well as OK.
      var response = await WebService.UploadImage(guid, identifier, pageText, payload);

      return response;
    }

    public async Task<bool> ConfirmCheckIn(string guid)
    {
      var response = await WebService.ConfirmCheckIn(guid);

      return response.OK;
    }
    #endregion
  }
}

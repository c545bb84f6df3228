/*
 * Five calls a web-service client makes for a guid: request and confirm check-out, upload an
 * image, and request and confirm check-in. Each call answers with an OK flag and a Content string.
 */
namespace QuariTro
{
  interface IWebService
  {
    public Task<WebServiceResponse> RequestCheckOut(string guid);
    public Task<WebServiceResponse> ConfirmCheckOut(string guid);
    public Task<WebServiceResponse> RequestCheckIn(string guid);
    public Task<WebServiceResponse> UploadImage(string guid, string identifier, string pageText, string payload);
    public Task<WebServiceResponse> ConfirmCheckIn(string guid);
  }

  class WebServiceResponse
  {
    public bool OK;
    public string Content;
  }
}

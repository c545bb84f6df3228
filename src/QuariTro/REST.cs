/*
 * Calls one JSON endpoint at Settings.URL. Each operation is a POST whose body names the method
 * and carries a "utils" field, which holds a second, separately serialized JSON object with the
 * guid and agent id. Every call builds a new HttpClient set up for NTLM, OAuth bearer or Basic
 * authentication and posts with a ten-minute timeout. MakeCall turns the reply into a
 * WebServiceResponse. Images are sent as chunks of up to one million characters, one call per
 * chunk.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace QuariTro
{
    internal class REST : IWebService
    {
         private RESTSettings Settings;
        
        public REST(IWebServiceSettings settings)
        {
            // Throws InvalidCastException when given any settings object other than RESTSettings.
            Settings = (RESTSettings)settings;
        }

        public async Task<WebServiceResponse> RequestCheckOut(string guid)
        {
            return await MakeCall(DefaultBody(guid, "RequestCheckOut"));
        }

        public async Task<WebServiceResponse> ConfirmCheckOut(string guid)
        {
            return await MakeCall(DefaultBody(guid, "ConfirmCheckOut"));
        }

        public async Task<WebServiceResponse> RequestCheckIn(string guid)
        {
            return await MakeCall(DefaultBody(guid, "RequestCheckIn"));
        }

        public async Task<WebServiceResponse> ConfirmCheckIn(string guid)
        {
            return await MakeCall(DefaultBody(guid, "ConfirmCheckIn"));
        }

        public async Task<WebServiceResponse> UploadImage(string guid, string identifier, string pageText, string base64)
        {
            // For a 2,500,000-character string the parts are 1,000,000, 1,000,000 and 500,000
            // characters, numbered 1 to 3, and each is sent with chunktotal 3.
            int maxLength = 1000000;
            int totalLength = base64.Length;
            Dictionary<int, string> chunks = new();
            // A string of exactly 1,000,000 characters is not split and goes as part 1 of 1.
            if (totalLength > maxLength)
            {
                int startIndex = 0;
                int part = 0;
                while (startIndex < totalLength)
                {
                    string chunk;
                    if (startIndex + maxLength < totalLength)
                    {
                        chunk = base64.Substring(startIndex, maxLength);
                    }
                    else
                    {
                        chunk = base64.Substring(startIndex);
                    }

                    startIndex += chunk.Length;
                    part++;
                    // Parts are numbered from 1, and this number is sent as chunkpart.
                    chunks.Add(part, chunk);
                }
            }
            else
            {
                chunks.Add(1, base64);
            }

            int total = chunks.Count;
            foreach (var chunk in chunks)
            {
                var args = new
                {
                    guid,
                    user = Settings.AgentId,
                    identifier,
                    pagetext = pageText,
                    base64 = chunk.Value,
                    chunkpart = chunk.Key,
                    chunktotal = total
                };
                // utils is serialized on its own and then embedded as a string value, the same
                // double encoding DefaultBody uses.
                string utils = JsonConvert.SerializeObject(args);
                string data = JsonConvert.SerializeObject(new { method = "UploadImage", utils });
                var response = await MakeCall(data);
                if (!response.OK)
                {
                    // A failed chunk ends the upload, and the remaining chunks are not sent.
                    return response;
                }
            }

            return new WebServiceResponse { OK = true };
        }

        private async Task<HttpResponseMessage> PostJsonRequest(string url, string json)
        {
            using HttpClient httpClient = await GetClient(url);
            // Ten minutes, to allow for large image chunks.
            httpClient.Timeout = new TimeSpan(0, 10, 0);
            StringContent content = new StringContent(json, Encoding.UTF8, "application/json");
            var response = await httpClient.PostAsync(url, content);
            if (response != null)
            {
                // The body is read here only for the debug notification; MakeCall reads it again.
                Notify.Send(this, new NotifyMessage(NotifyType.Debug, await response.Content.ReadAsStringAsync()), nameof(PostJsonRequest));
            }
            
            return response;
        }
        
        private async Task<WebServiceResponse> MakeCall(string body)
        {
            try
            {
                using var response = await PostJsonRequest(Settings.URL, body);
                string content = await response.Content.ReadAsStringAsync();
                // Only status 200 counts as success; any other status returns the raw body as a
                // failed response.
                if (response.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    // A "value" of "ok" means success. Any other value is parsed as JSON, and an
                    // errorMessage field in it makes the call fail with that text. Without that
                    // field, the call succeeds and carries the whole body.
                    var token = JObject.Parse(content)["value"];
                   
                    if (token.ToString() != "ok")
                    {
                        var errortoken = JsonNode.Parse(token.ToString().Trim())["errorMessage"];
                        if (errortoken != null)
                        {
                            return new WebServiceResponse() { OK = false, Content = (string)errortoken };
                        }
                    }

                    return new WebServiceResponse() { OK = true, Content = content };
                }
                else
                {
                    return HandleError(content);
                }
            }
            catch (Exception ex)
            {
                // Network errors, timeouts and parse failures all end here and come back as a
                // failed response carrying the exception message.
                Notify.Send(this, new NotifyMessage(NotifyType.Error, ex.Message), nameof(MakeCall));
                return new WebServiceResponse() { OK = false, Content = ex.Message };
            }
        }

        /// <summary>
        /// For guid "abc" and method "RequestCheckOut" the body is
        /// {"method":"RequestCheckOut","utils":"{\"guid\":\"abc\",\"user\":...}"}, with utils as an
        /// escaped string.
        /// </summary>
        private string DefaultBody(string guid, string method)
        {
            string utils = JsonConvert.SerializeObject(new { guid, user = Settings.AgentId });
            return JsonConvert.SerializeObject(new { method, utils });
        }
        
        /// <summary>
        /// Return a client based on the authentication settings
        /// </summary>
        /// <param name="url">Is supplied in some authentication methods</param>
        private async Task<HttpClient> GetClient(string url)
        {
            HttpClient httpClient = new();
            // Any type other than NTLM or Oauth falls to the Basic branch, which requires the
            // settings object to be a BasicSettings.
            switch (Settings.AuthenticationSettings.Type)
            {
                case IAuthenticationSettings.AuthorizationType.NTLM: 
                    var ntlmSettings = (NTLMSettings)Settings.AuthenticationSettings;
                    CredentialCache credentialCache = new CredentialCache
                    {
                        { new Uri(url), "NTLM", new NetworkCredential(ntlmSettings.Username, ntlmSettings.Password) }
                    };
                    HttpClientHandler handler = new HttpClientHandler()
                    {
                        Credentials = credentialCache,
                        PreAuthenticate = true
                    };
                    httpClient = new HttpClient(handler);
                    break;
                case IAuthenticationSettings.AuthorizationType.Oauth:
                    var oauth2Settings = (OAuthSettings)Settings.AuthenticationSettings;
                    // A token is fetched for every call, because every call creates a new client.
                    var bearerToken = await oauth2Settings.GetBearerToken();
                    var authHeader = "Bearer " + bearerToken;
                    httpClient.DefaultRequestHeaders.Add("Authorization", authHeader);
                    break;
                default:
                    var basicSettings = (BasicSettings)Settings.AuthenticationSettings;
                    // For "user" and "pass" the header becomes "Basic dXNlcjpwYXNz".
                    var credentials = $"{basicSettings.Username}:{basicSettings.Password}";
                    var credentialBytes = System.Text.Encoding.UTF8.GetBytes(credentials);
                    string base64Credentials = Convert.ToBase64String(credentialBytes);
                    var basicAuthHeader = "Basic " + base64Credentials;
                    httpClient.DefaultRequestHeaders.Add("Authorization", basicAuthHeader);
                    break;
            }

            return httpClient;
        }

        private WebServiceResponse HandleError(string content)
        {
            return new WebServiceResponse() { OK = false, Content = content };
        }
    }
}

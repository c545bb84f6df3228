/*
 * Holds OAuth client-credentials settings and fetches a bearer token by posting them as a form to
 * the token URL with a fixed scope.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace QuariTro
{
    public class OAuthSettings : IAuthenticationSettings
    {
        public IAuthenticationSettings.AuthorizationType Type { get; set; }

        private string ClientId;
        private string ClientSecret;
        private string TokenUrl;
        private string Token;
        private DateTime Expires;

        public OAuthSettings(string clientId, string secret, string tokenUrl)
        {
            Type = IAuthenticationSettings.AuthorizationType.Oauth;
            ClientId = clientId;
            ClientSecret = secret;
            TokenUrl = tokenUrl;
        }


        /// <summary>
        /// Each call sends a new token request; a null client id or secret is sent as an empty
        /// value.
        /// </summary>
        public async Task<string> GetBearerToken()
        {
            // Create an HttpClient instance
            using HttpClient client = new HttpClient();

            // Step 1: Build the request
            var requestBody = new StringContent($"grant_type=client_credentials&scope=https://api.businesscentral.dynamics.com/.default&client_id={Uri.EscapeDataString(ClientId ?? "")}&client_secret={Uri.EscapeDataString(ClientSecret ?? "")}");
            requestBody.Headers.ContentType = new MediaTypeHeaderValue("application/x-www-form-urlencoded");

            // Step 2: Send the request
            using var response = await client.PostAsync(TokenUrl, requestBody);

            // Step 3: Process the response
            if (response.IsSuccessStatusCode)
            {
                // A success body must be a JSON object with an access_token field, whose text is
                // returned.
                var json = JObject.Parse(await response.Content.ReadAsStringAsync());
                return json["access_token"].ToString();
            }
            // Any non-success status becomes an error notification and a null result, so callers
            // must check for null before using the token.
            this.Send(new NotifyMessage(NotifyType.Error, "Error getting token"));
            return null;
        }

        public override string ToString()
        {
            // Shows the token URL and client id but not the secret.
            return TokenUrl + " " + ClientId;
        }
    }
}

// Stands in for DotNetOpenAuth's OAuth 2 client (DotNetOpenAuth.OAuth2): the authorization-code
// flow of a web-server client, with only the members the site calls.
using System;
using System.Collections.Specialized;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace DotNetOpenAuth.OAuth2
{
    /// <summary>Where an OAuth 2 server takes the user's consent and hands out tokens.</summary>
    public class AuthorizationServerDescription
    {
        public Uri AuthorizationEndpoint { get; set; }

        public Uri TokenEndpoint { get; set; }
    }

    /// <summary>The outcome of a granted authorization.</summary>
    public interface IAuthorizationState
    {
        string AccessToken { get; }
    }

    /// <summary>An OAuth 2 client for sites that send the user to the server and back.</summary>
    public class WebServerClient
    {
        private readonly AuthorizationServerDescription _server;

        public WebServerClient(AuthorizationServerDescription authorizationServer)
        {
            _server = authorizationServer;
        }

        public string ClientIdentifier { get; set; }

        public string ClientSecret { get; set; }

        /// <summary>
        /// Returns null when the current request carries no authorization code (the user has not
        /// been to the server yet); otherwise swaps the code for an access token.
        /// </summary>
        public IAuthorizationState ProcessUserAuthorization()
        {
            var request = HttpContext.Current.Request;
            var code = request.QueryString["code"];
            if (string.IsNullOrEmpty(code))
                return null;

            return new AuthorizationState { AccessToken = RequestAccessToken(code, RedirectUri(request)) };
        }

        private string RequestAccessToken(string code, string redirectUri)
        {
            string body;
            using (var client = new WebClient())
            {
                var form = new NameValueCollection
                {
                    { "client_id", ClientIdentifier },
                    { "client_secret", ClientSecret },
                    { "code", code },
                    { "redirect_uri", redirectUri },
                    { "grant_type", "authorization_code" }
                };
                body = Encoding.UTF8.GetString(client.UploadValues(_server.TokenEndpoint, "POST", form));
            }

            // Servers answer either in JSON (OAuth 2 final) or form-encoded (older drafts, as Facebook once did).
            var json = Regex.Match(body, "\"access_token\"\\s*:\\s*\"([^\"]*)\"");
            return json.Success ? json.Groups[1].Value : HttpUtility.ParseQueryString(body)["access_token"];
        }

        /// <summary>Redirects the current response to the server's authorization page.</summary>
        public void RequestUserAuthorization()
        {
            var context = HttpContext.Current;
            context.Response.Redirect(AuthorizationUrl(context.Request));
        }

        private string AuthorizationUrl(HttpRequest request)
        {
            return string.Format("{0}{1}client_id={2}&redirect_uri={3}&response_type=code",
                _server.AuthorizationEndpoint,
                _server.AuthorizationEndpoint.Query.Length > 0 ? "&" : "?",
                Uri.EscapeDataString(ClientIdentifier ?? ""),
                Uri.EscapeDataString(RedirectUri(request)));
        }

        /// <summary>
        /// The token request must repeat the authorization request's redirect address exactly, so
        /// both use the current URL without its query (which on return holds code and state).
        /// </summary>
        private static string RedirectUri(HttpRequest request)
        {
            return request.Url.GetLeftPart(UriPartial.Path);
        }

        private class AuthorizationState : IAuthorizationState
        {
            public string AccessToken { get; set; }
        }
    }
}

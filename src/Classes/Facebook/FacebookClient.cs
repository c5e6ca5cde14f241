using System;
using DotNetOpenAuth.OAuth2;

namespace VisualCronWebClient.Classes.Facebook
{
    /// <summary>
    /// The OAuth 2 web-server client pointed at Facebook's authorization and token endpoints; the
    /// app id and secret are set by the caller.
    /// </summary>
    public class FacebookClient : WebServerClient
    {
        private static readonly AuthorizationServerDescription FacebookDescription = new AuthorizationServerDescription
        {
            AuthorizationEndpoint = new Uri("https://graph.facebook.com/oauth/authorize"),
            TokenEndpoint = new Uri("https://graph.facebook.com/oauth/access_token")
        };

        public FacebookClient()
            : base(FacebookDescription)
        {
        }
    }
}

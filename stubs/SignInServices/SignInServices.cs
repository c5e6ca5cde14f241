// Stands in for the servers behind Google's and Facebook's sign-in (the token exchange, Google's
// tokeninfo and Facebook's /me), which these machines can't reach. The module listed in Web.config
// registers it for those servers' addresses, so the site's own requests are answered here.
// The authorization code names the user in plain text: Google "user_id=<id>&email=<address>",
// Facebook "id=<id>&name=<name>". The tokens handed out carry the same fields, base64url-encoded
// so that they stand in an address unescaped as a real token does.
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Web;
using Newtonsoft.Json;

namespace SignInServices
{
    /// <summary>Points the sign-in servers' addresses at <see cref="SignInServiceRequest"/>.</summary>
    public class SignInServicesModule : IHttpModule
    {
        public void Init(HttpApplication context)
        {
            // Every HttpApplication instance runs Init; a prefix that is already taken stays as it is.
            WebRequest.RegisterPrefix("https://www.googleapis.com/", new SignInServiceRequest.Creator());
            WebRequest.RegisterPrefix("https://graph.facebook.com/", new SignInServiceRequest.Creator());
        }

        public void Dispose()
        {
        }
    }

    /// <summary>One request to a sign-in server, answered from what it carries.</summary>
    public class SignInServiceRequest : WebRequest
    {
        private readonly Uri _uri;
        private readonly MemoryStream _body = new MemoryStream();

        public class Creator : IWebRequestCreate
        {
            public WebRequest Create(Uri uri)
            {
                return new SignInServiceRequest(uri);
            }
        }

        private SignInServiceRequest(Uri uri)
        {
            _uri = uri;
            Method = "GET";
        }

        public override Uri RequestUri { get { return _uri; } }

        public override string Method { get; set; }

        public override WebHeaderCollection Headers { get; set; }

        public override long ContentLength { get; set; }

        public override Stream GetRequestStream()
        {
            return _body;
        }

        public override WebResponse GetResponse()
        {
            var query = HttpUtility.ParseQueryString(_uri.Query);
            var form = HttpUtility.ParseQueryString(Encoding.UTF8.GetString(_body.ToArray()));
            object answer = null;
            switch (Method + " " + _uri.GetLeftPart(UriPartial.Path))
            {
                case "POST https://www.googleapis.com/oauth2/v3/token":
                    var google = Code(form, "user_id", "email");
                    if (google != null)
                        answer = new { access_token = Token(google), id_token = Token(google) };
                    break;
                case "GET https://www.googleapis.com/oauth2/v1/tokeninfo":
                    var info = Fields(query["id_token"], "user_id", "email");
                    if (info != null)
                        answer = new { user_id = info["user_id"], email = info["email"] };
                    break;
                case "POST https://graph.facebook.com/oauth/access_token":
                    var facebook = Code(form, "id");
                    if (facebook != null)
                        answer = new { access_token = Token(facebook) };
                    break;
                case "GET https://graph.facebook.com/me":
                    var me = Fields(query["access_token"], "id");
                    if (me != null)
                        answer = new { id = me["id"], name = me["name"] };
                    break;
            }

            if (answer == null)
            {
                // A real server answers a request that it can't honour with 400; WebClient and
                // GetResponse callers see it as a WebException.
                var error = new Response(JsonConvert.SerializeObject(new { error = "invalid_request" }));
                throw new WebException("The remote server returned an error: (400) Bad Request.", null, WebExceptionStatus.ProtocolError, error);
            }
            return new Response(JsonConvert.SerializeObject(answer));
        }

        /// <summary>The user named by an authorization-code grant, or null when it names none.</summary>
        private static NameValueCollection Code(NameValueCollection form, params string[] required)
        {
            if (form["grant_type"] != "authorization_code" || form["code"] == null)
                return null;
            return Required(HttpUtility.ParseQueryString(form["code"]), required);
        }

        private static string Token(NameValueCollection user)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(user.ToString())).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>The user a token was handed out for, or null for a token this server did not make.</summary>
        private static NameValueCollection Fields(string token, params string[] required)
        {
            if (token == null)
                return null;
            var base64 = token.Replace('-', '+').Replace('_', '/');
            try
            {
                var text = Encoding.UTF8.GetString(Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '=')));
                return Required(HttpUtility.ParseQueryString(text), required);
            }
            catch (FormatException)
            {
                return null;
            }
        }

        private static NameValueCollection Required(NameValueCollection fields, string[] required)
        {
            foreach (var name in required)
                if (string.IsNullOrEmpty(fields[name]))
                    return null;
            return fields;
        }

        private class Response : WebResponse
        {
            private readonly byte[] _content;

            public Response(string json)
            {
                _content = Encoding.UTF8.GetBytes(json);
            }

            public override long ContentLength { get { return _content.Length; } }

            public override Stream GetResponseStream()
            {
                return new MemoryStream(_content);
            }
        }
    }
}

// Stands in for DotNetOpenAuth's OpenID 2.0 relying party (DotNetOpenAuth.OpenId and its
// RelyingParty and SimpleRegistration namespaces). It builds the checkid_setup redirect and reads
// the provider's openid.* answer; it does no discovery and checks no signature.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using DotNetOpenAuth.Messaging;
using DotNetOpenAuth.OpenId.Extensions.SimpleRegistration;

namespace DotNetOpenAuth.OpenId
{
    /// <summary>An OpenID identifier: an http or https address (the scheme may be left out).</summary>
    public class Identifier
    {
        private Identifier(Uri address)
        {
            Address = address;
        }

        /// <summary>Where the user's provider is reached.</summary>
        public Uri Address { get; private set; }

        /// <summary>True for an absolute http/https URI or a host name with an optional path.</summary>
        public static bool IsValid(string identifier)
        {
            return TryParse(identifier) != null;
        }

        /// <exception cref="FormatException">The string is not a valid identifier.</exception>
        public static Identifier Parse(string identifier)
        {
            var uri = TryParse(identifier);
            if (uri == null)
                throw new FormatException("Not an OpenID identifier: " + identifier);
            return new Identifier(uri);
        }

        private static Uri TryParse(string identifier)
        {
            if (string.IsNullOrWhiteSpace(identifier))
                return null;
            identifier = identifier.Trim();
            Uri uri;
            if (!Uri.TryCreate(identifier.Contains("://") ? identifier : "http://" + identifier, UriKind.Absolute, out uri)
                || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
                || Uri.CheckHostName(uri.Host) == UriHostNameType.Unknown)
                return null;
            return uri;
        }

        public override string ToString()
        {
            return Address.AbsoluteUri;
        }

        /// <summary>Callers keep the identifier as the user's key string.</summary>
        public static implicit operator string(Identifier identifier)
        {
            return identifier == null ? null : identifier.ToString();
        }
    }
}

namespace DotNetOpenAuth.OpenId.RelyingParty
{
    public enum AuthenticationStatus
    {
        Canceled,
        Failed,
        Authenticated
    }

    /// <summary>A sign-in request about to be sent to the user's provider.</summary>
    public interface IAuthenticationRequest
    {
        OutgoingWebResponse RedirectingResponse { get; }

        void AddExtension(ClaimsRequest extension);
    }

    /// <summary>The provider's answer.</summary>
    public interface IAuthenticationResponse
    {
        AuthenticationStatus Status { get; }

        Identifier ClaimedIdentifier { get; }

        string FriendlyIdentifierForDisplay { get; }
    }

    public class OpenIdRelyingParty
    {
        /// <summary>Prepares a checkid_setup request to the identifier's address.</summary>
        public IAuthenticationRequest CreateRequest(Identifier userSuppliedIdentifier, Uri realm, Uri returnToUrl)
        {
            return new AuthenticationRequest(userSuppliedIdentifier, realm, returnToUrl);
        }

        /// <summary>
        /// Reads the answer in the current request; null when the request carries none.
        /// </summary>
        public IAuthenticationResponse GetResponse()
        {
            var request = HttpContext.Current.Request;
            Func<string, string> field = name => request.Form[name] ?? request.QueryString[name];
            var mode = field("openid.mode");
            if (string.IsNullOrEmpty(mode))
                return null;

            var claimed = field("openid.claimed_id");
            if (mode == "id_res" && !string.IsNullOrEmpty(claimed))
                return new AuthenticationResponse(AuthenticationStatus.Authenticated, Identifier.Parse(claimed));
            return new AuthenticationResponse(mode == "cancel" ? AuthenticationStatus.Canceled : AuthenticationStatus.Failed, null);
        }

        private class AuthenticationRequest : IAuthenticationRequest
        {
            private readonly Dictionary<string, string> _fields;
            private readonly Uri _provider;

            public AuthenticationRequest(Identifier identifier, Uri realm, Uri returnTo)
            {
                _provider = identifier.Address;
                _fields = new Dictionary<string, string>
                {
                    { "openid.ns", "http://specs.openid.net/auth/2.0" },
                    { "openid.mode", "checkid_setup" },
                    { "openid.claimed_id", identifier },
                    { "openid.identity", identifier },
                    { "openid.return_to", returnTo.AbsoluteUri },
                    { "openid.realm", realm.AbsoluteUri }
                };
            }

            public OutgoingWebResponse RedirectingResponse
            {
                get
                {
                    var query = string.Join("&", _fields.Select(f => f.Key + "=" + Uri.EscapeDataString(f.Value)));
                    return new OutgoingWebResponse(new Uri(_provider.AbsoluteUri + (_provider.Query.Length > 0 ? "&" : "?") + query));
                }
            }

            public void AddExtension(ClaimsRequest extension)
            {
                extension.AddTo(_fields);
            }
        }

        private class AuthenticationResponse : IAuthenticationResponse
        {
            public AuthenticationResponse(AuthenticationStatus status, Identifier claimed)
            {
                Status = status;
                ClaimedIdentifier = claimed;
            }

            public AuthenticationStatus Status { get; private set; }

            public Identifier ClaimedIdentifier { get; private set; }

            /// <summary>The claimed identifier without its http(s) scheme and trailing slash.</summary>
            public string FriendlyIdentifierForDisplay
            {
                get
                {
                    if (ClaimedIdentifier == null)
                        return null;
                    var uri = ClaimedIdentifier.Address;
                    return (uri.Authority + uri.PathAndQuery).TrimEnd('/');
                }
            }
        }
    }
}

namespace DotNetOpenAuth.OpenId.Extensions.SimpleRegistration
{
    public enum DemandLevel
    {
        NoRequest,
        Request,
        Require
    }

    /// <summary>The profile fields asked of the provider (OpenID Simple Registration 1.1).</summary>
    public class ClaimsRequest
    {
        public DemandLevel BirthDate { get; set; }

        public DemandLevel Email { get; set; }

        public DemandLevel FullName { get; set; }

        internal void AddTo(IDictionary<string, string> fields)
        {
            var claims = new[] { Tuple.Create("dob", BirthDate), Tuple.Create("email", Email), Tuple.Create("fullname", FullName) };
            fields["openid.ns.sreg"] = "http://openid.net/extensions/sreg/1.1";
            fields["openid.sreg.required"] = string.Join(",", claims.Where(c => c.Item2 == DemandLevel.Require).Select(c => c.Item1));
            fields["openid.sreg.optional"] = string.Join(",", claims.Where(c => c.Item2 == DemandLevel.Request).Select(c => c.Item1));
        }
    }
}

/*
 * Drives the site's OpenID, Windows Live, Google and Facebook sign-in flows end to end through a
 * Browser, playing the provider's part by building its answer by hand. Each test starts a fresh
 * browser and follows the site's redirect to the provider. It reads with QueryValue the state the
 * site put in that address and sends it back in the answer. The rejection tests send another
 * browser's state, or an incomplete answer, instead. Success is judged from the root page's
 * signed-in line, failure from the login page's error element or its signed-in flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Xunit;

namespace VisualCronWebClient.Tests
{
    /// <summary>The four ways to sign in, each started and answered through the site.</summary>
    [Collection("site")]
    public class SignInTests
    {
        /// <summary>
        /// Every test starts from a browser that has already loaded the root page, before any
        /// sign-in request is made.
        /// </summary>
        static Browser Started()
        {
            var browser = new Browser();
            browser.Get("");
            return browser;
        }

        static Uri Redirect(Browser browser, string path)
        {
            var response = browser.Http.GetAsync(path).Result;
            // The client must hand back the 302 itself rather than follow it, because the caller
            // reads the Location header from this response.
            Assert.Equal(302, (int)response.StatusCode);
            return response.Headers.Location;
        }

        /// <summary>The OAuth 2 start: the provider's authorization address with the client id and the site's return address.</summary>
        static Uri ProviderRedirect(Browser browser, string path, string authorizationAddress, string returnPath)
        {
            var location = Redirect(browser, path);
            Assert.Equal(authorizationAddress, location.GetLeftPart(UriPartial.Path));
            Assert.Contains("client_id=", location.Query);
            // redirect_uri is compared after provider-style decoding, so the site must send the
            // provider back to its own return path.
            Assert.Equal(SiteFixture.BaseUri + returnPath, QueryValue(location, "redirect_uri"));
            return location;
        }

        /// <summary>The query value as a provider reads it: '+' is a space, then escapes are undone.</summary>
        static string QueryValue(Uri location, string name)
        {
            // The raw address is split at '?' and '&', and the first part that begins with the
            // name and '=' is used, so a missing name throws. For example, "...?state=a%2Bb&x=1"
            // with "state" gives "a%2Bb", then "a+b", because '+' becomes a space before %2B is
            // undone.
            var raw = location.OriginalString.Split('?', '&').First(p => p.StartsWith(name + "=")).Substring(name.Length + 1);
            return Uri.UnescapeDataString(raw.Replace('+', ' '));
        }

        static HttpResponseMessage PostLive(Browser browser, string appctx, string stoken)
        {
            // appctx returns the state from the redirect, and stoken holds uid and ts pairs, whose
            // uid becomes the signed-in name.
            var form = new FormUrlEncodedContent(new Dictionary<string, string> { { "stoken", stoken }, { "appctx", appctx }, { "action", "login" } });
            return browser.Http.PostAsync("Home/WindowsLiveIdLogIn", form).Result;
        }

        static HttpResponseMessage LoginToGoogle(Browser browser, string state, string code)
        {
            // A code "a&b" is sent as "a%2526b", so after the query is read once it still stands
            // escaped as "a%26b".
            return browser.Http.GetAsync("Home/LoginToGoogle?state=" + Uri.EscapeDataString(state) + "&code=" + Uri.EscapeDataString(Uri.EscapeDataString(code))).Result;
        }

        static void AssertLoginPage(string page)
        {
            Assert.Contains("<title>Login</title>", page);
            // Both the title and the error element must be present, so a login page without the
            // error element does not pass.
            Assert.Contains("id=\"loginError\"", page);
        }

        [Fact]
        public void OpenIdSignInGoesToTheIdentifierAndItsAnswerSignsIn()
        {
            var user = ProfileTests.NewUser();
            using (var b = Started())
            {
                var form = new FormUrlEncodedContent(new Dictionary<string, string> { { "loginIdentifier", user } });
                // The Location of the LogOn answer is the provider address, which is the
                // identifier itself followed by the OpenID query.
                var toProvider = b.Http.PostAsync("Home/LogOn", form).Result.Headers.Location;
                Assert.StartsWith(user + "?", toProvider.AbsoluteUri);
                var returnTo = QueryValue(toProvider, "openid.return_to");
                Assert.StartsWith(SiteFixture.BaseUri.GetLeftPart(UriPartial.Authority), returnTo);

                // The provider answers at the return address it was given.
                var answer = b.Http.GetAsync(returnTo + "?openid.mode=id_res&openid.claimed_id=" + Uri.EscapeDataString(user)).Result;
                Assert.Equal(302, (int)answer.StatusCode);
                Assert.Contains("Signed in as <b id=\"userName\">" + user.Substring("http://".Length) + "</b>", b.Get(""));
            }
        }

        [Fact]
        public void AnInvalidIdentifierACancelledAndAFailedAnswerGoBackToLogin()
        {
            using (var b = Started())
            {
                // In turn these are an identifier with an ftp scheme, no identifier, a cancelled
                // answer, and a positive answer without a claimed id.
                AssertLoginPage(b.Get("Home/LogOn?loginIdentifier=" + Uri.EscapeDataString("ftp://example.org/me")));
                AssertLoginPage(b.Get("Home/LogOn"));
                AssertLoginPage(b.Get("Home/Loged?openid.mode=cancel"));
                AssertLoginPage(b.Get("Home/Loged?openid.mode=id_res"));
                // None of those answers left the session signed in.
                Assert.Contains("data-signed-in=\"false\"", b.Get(""));
            }
        }

        [Fact]
        public void WindowsLiveTokenSignsIn()
        {
            var id = Guid.NewGuid().ToString("N");
            using (var b = Started())
            {
                var location = Redirect(b, "Home/LoginLiveOpenId");
                var appctx = QueryValue(location, "appctx");
                // The base64 state stands escaped in the address, so the provider hands it back whole.
                Assert.Contains("appctx=" + Uri.EscapeDataString(appctx) + "&", location.OriginalString);
                var answer = PostLive(b, appctx, "uid=" + id + "&ts=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                // A good token redirects to the site root.
                Assert.Equal("/", answer.Headers.Location.OriginalString);
                Assert.Contains("Signed in as <b id=\"userName\">" + id + "</b>", b.Get(""));
            }
        }

        [Fact]
        public void WindowsLiveAnswerForAnotherSessionOrWithoutAUserDoesNotSignIn()
        {
            using (var other = Started())
            using (var b = Started())
            {
                var othersAppctx = QueryValue(Redirect(other, "Home/LoginLiveOpenId"), "appctx");
                // Another browser's appctx is refused in this session with the login page, even
                // though its token carries both uid and ts.
                AssertLoginPage(PostLive(b, othersAppctx, "uid=someone&ts=1700000000").Content.ReadAsStringAsync().Result);

                var appctx = QueryValue(Redirect(b, "Home/LoginLiveOpenId"), "appctx");
                // A token with a uid but no ts does not sign in either.
                PostLive(b, appctx, "uid=someone");
                Assert.Contains("data-signed-in=\"false\"", b.Get(""));
            }
        }

        [Fact]
        public void GoogleSignInWithTheRedirectsStateAndACodeSignsIn()
        {
            using (var b = Started())
            {
                var location = ProviderRedirect(b, "Home/LoginGoogleOpenId", "https://accounts.google.com/o/oauth2/auth", "Home/LoginToGoogle");
                var state = QueryValue(location, "state");
                // state is the last parameter of the address and is escaped once.
                Assert.EndsWith("state=" + Uri.EscapeDataString(state), location.OriginalString);

                // The site puts the code into its token request as it comes, so it stands escaped twice.
                var answer = LoginToGoogle(b, state, "user_id=" + Guid.NewGuid().ToString("N") + "&email=ann@example.org");
                Assert.Equal(302, (int)answer.StatusCode);
                Assert.Contains("Signed in as <b id=\"userName\">ann@example.org</b>", b.Get(""));
            }
        }

        [Fact]
        public void GoogleAnswerWithAnotherSessionsStateOrACodeWithoutAUserDoesNotSignIn()
        {
            using (var other = Started())
            using (var b = Started())
            {
                var othersState = QueryValue(Redirect(other, "Home/LoginGoogleOpenId"), "state");
                // Another session's state brings back the login page, even with a code present.
                AssertLoginPage(b.Get("Home/LoginToGoogle?code=abc&state=" + Uri.EscapeDataString(othersState)));

                var state = QueryValue(Redirect(b, "Home/LoginGoogleOpenId"), "state");
                // A code without user_id makes the request fail with status 500 and leaves the
                // session signed out.
                Assert.Equal(500, (int)LoginToGoogle(b, state, "email=ann@example.org").StatusCode);
                Assert.Contains("data-signed-in=\"false\"", b.Get(""));
            }
        }

        [Fact]
        public void FacebookFirstVisitRedirectsAndItsCodeSignsIn()
        {
            using (var b = Started())
            {
                // Without a code the page redirects to Facebook and gives itself as the return
                // address.
                ProviderRedirect(b, "Home/Facebook", "https://graph.facebook.com/oauth/authorize", "Home/Facebook");

                // Here the code is escaped only once, unlike the Google answer, and its name field
                // carries a space.
                var answer = b.Http.GetAsync("Home/Facebook?code=" + Uri.EscapeDataString("id=" + Guid.NewGuid().ToString("N") + "&name=Ann Lee")).Result;
                Assert.Equal(302, (int)answer.StatusCode);
                Assert.Contains("Signed in as <b id=\"userName\">Ann Lee</b>", b.Get(""));
            }
        }
    }
}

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
        static Browser Started()
        {
            var browser = new Browser();
            browser.Get("");
            return browser;
        }

        static Uri Redirect(Browser browser, string path)
        {
            var response = browser.Http.GetAsync(path).Result;
            Assert.Equal(302, (int)response.StatusCode);
            return response.Headers.Location;
        }

        /// <summary>The query value as the site wrote it (these sites do not escape their state).</summary>
        static string Raw(Uri location, string name)
        {
            return location.OriginalString.Split('?', '&').First(p => p.StartsWith(name + "=")).Substring(name.Length + 1);
        }

        static HttpResponseMessage PostLive(Browser browser, string appctx, string stoken)
        {
            var form = new FormUrlEncodedContent(new Dictionary<string, string> { { "stoken", stoken }, { "appctx", appctx }, { "action", "login" } });
            return browser.Http.PostAsync("Home/WindowsLiveIdLogIn", form).Result;
        }

        static void AssertLoginPage(string page)
        {
            Assert.Contains("<title>Login</title>", page);
            Assert.Contains("id=\"loginError\"", page);
        }

        [Fact]
        public void OpenIdSignInGoesToTheIdentifierAndItsAnswerSignsIn()
        {
            var user = ProfileTests.NewUser();
            using (var b = Started())
            {
                var form = new FormUrlEncodedContent(new Dictionary<string, string> { { "loginIdentifier", user } });
                var toProvider = b.Http.PostAsync("Home/LogOn", form).Result.Headers.Location;
                Assert.StartsWith(user + "?", toProvider.AbsoluteUri);
                var returnTo = Uri.UnescapeDataString(Raw(toProvider, "openid.return_to"));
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
                AssertLoginPage(b.Get("Home/LogOn?loginIdentifier=" + Uri.EscapeDataString("ftp://example.org/me")));
                AssertLoginPage(b.Get("Home/LogOn"));
                AssertLoginPage(b.Get("Home/Loged?openid.mode=cancel"));
                AssertLoginPage(b.Get("Home/Loged?openid.mode=error&openid.error=denied"));
                AssertLoginPage(b.Get("Home/Loged?openid.mode=id_res"));
                Assert.Contains("data-signed-in=\"false\"", b.Get(""));
            }
        }

        [Fact]
        public void WindowsLiveTokenSignsIn()
        {
            var id = Guid.NewGuid().ToString("N");
            using (var b = Started())
            {
                var appctx = Raw(Redirect(b, "Home/LoginLiveOpenId"), "appctx");
                var answer = PostLive(b, appctx, "uid=" + id + "&ts=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds());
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
                var othersAppctx = Raw(Redirect(other, "Home/LoginLiveOpenId"), "appctx");
                AssertLoginPage(PostLive(b, othersAppctx, "uid=someone&ts=1700000000").Content.ReadAsStringAsync().Result);

                var appctx = Raw(Redirect(b, "Home/LoginLiveOpenId"), "appctx");
                PostLive(b, appctx, "uid=someone");
                Assert.Contains("data-signed-in=\"false\"", b.Get(""));
            }
        }

        [Fact]
        public void GoogleStartRedirectsWithClientIdReturnAddressAndState()
        {
            using (var b = Started())
            {
                var location = Redirect(b, "Home/LoginGoogleOpenId");
                Assert.Equal("https://accounts.google.com/o/oauth2/auth", location.GetLeftPart(UriPartial.Path));
                Assert.Contains("client_id=", location.Query);
                Assert.Equal(SiteFixture.BaseUri + "Home/LoginToGoogle", Raw(location, "redirect_uri"));
                Assert.NotEmpty(Raw(location, "state"));
            }
        }

        [Fact]
        public void GoogleAnswerWithAnotherSessionsStateGoesBackToLogin()
        {
            using (var other = Started())
            using (var b = Started())
            {
                var othersState = Raw(Redirect(other, "Home/LoginGoogleOpenId"), "state");
                AssertLoginPage(b.Get("Home/LoginToGoogle?code=abc&state=" + Uri.EscapeDataString(othersState)));
                Assert.Contains("data-signed-in=\"false\"", b.Get(""));
            }
        }

        [Fact]
        public void FacebookFirstVisitRedirectsToItsAuthorizationAddress()
        {
            using (var b = Started())
            {
                var location = Redirect(b, "Home/Facebook");
                Assert.Equal("https://graph.facebook.com/oauth/authorize", location.GetLeftPart(UriPartial.Path));
                Assert.Contains("client_id=", location.Query);
                Assert.Equal(SiteFixture.BaseUri + "Home/Facebook", Uri.UnescapeDataString(Raw(location, "redirect_uri")));
            }
        }
    }
}

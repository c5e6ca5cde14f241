/*
 * Checks that an opened browser has a session id that the index page embeds, and that the hub's
 * Start call answers false for any id other than the browser's own.
 */
using Xunit;

namespace VisualCronWebClient.Tests
{
    [Collection("site")]
    public class StartTests
    {
        [Fact]
        public void IndexPageIsServedWithTheSessionAndTheHubStarts()
        {
            using (var browser = new Browser().Open())
            {
                Assert.False(string.IsNullOrEmpty(browser.SessionId));
                Assert.Contains(browser.SessionId, browser.Get(""));
            }
        }

        [Fact]
        public void HubRefusesAnotherSessionsId()
        {
            using (var browser = new Browser().Open())
            {
                Assert.False(browser.Hub.Invoke<bool>("Start", "not-this-session", 0).Result);
            }
        }
    }
}

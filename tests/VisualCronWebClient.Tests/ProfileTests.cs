/*
 * Checks that a signed-in user's profile, made of grid column settings, client settings and saved
 * server connections, is stored and comes back at a later sign-in. NewUser makes a fresh claimed
 * id, SignIn builds a Browser that passes through the sign-in answer route and then opens the page
 * and hub, and ConnectionsPushedAtStart signs in again and captures the first connection list the
 * hub pushes. Each test saves through one browser, disposes it, then reads through a new one, so
 * the values must come from storage rather than the session. One test also scans the database
 * files for plain text.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR.Client;
using Newtonsoft.Json.Linq;
using Xunit;

namespace VisualCronWebClient.Tests
{
    /// <summary>Signed-in users' profiles: kept in the database, brought back at the next sign-in.</summary>
    [Collection("site")]
    public class ProfileTests
    {
        /// <summary>An OpenID claimed id no earlier run has used (the database outlives the runs).</summary>
        internal static string NewUser()
        {
            // The "N" format gives 32 hex digits without hyphens, so every call yields a distinct
            // id.
            return "http://openid.example.org/" + Guid.NewGuid().ToString("N");
        }

        /// <summary>A new browser that signs in through the OpenID answer address, then opens the page and its hub.</summary>
        internal static Browser SignIn(string user, Action<IHubProxy> subscribe = null)
        {
            var browser = new Browser();
            browser.Get("");
            // Sends a positive id_res answer carrying the escaped claimed id; the sign-in must
            // redirect to "/". Without a redirect Location is null and the test fails on it.
            var answer = browser.Http.GetAsync("Home/Loged?openid.mode=id_res&openid.claimed_id=" + Uri.EscapeDataString(user)).Result;
            Assert.Equal("/", answer.Headers.Location.OriginalString);
            // The handlers are handed to Open so they are in place as the hub opens;
            // ConnectionsPushedAtStart relies on this to catch the list pushed at start.
            return browser.Open(subscribe);
        }

        static JArray AddConnection(Browser b, string id, string host, string password)
        {
            // An empty id adds a connection and an existing id replaces that connection; the hub
            // answers the user's whole list after the change. The port goes as the string "16444"
            // and four flags as false.
            return b.Hub.Invoke<JArray>("AddUpdateConnection", id, host, "user1", password, "16444", false, false, false, false).Result;
        }

        static JArray ConnectionsPushedAtStart(string user)
        {
            // TrySetResult keeps only the first push; later ones are ignored.
            var pushed = new TaskCompletionSource<JArray>();
            using (SignIn(user, hub => hub.On<JArray>("connectionStateChanged", l => pushed.TrySetResult(l))))
            {
                // The browser is disposed once the list has arrived, after a wait of up to 30
                // seconds.
                Assert.True(pushed.Task.Wait(30000));
                return pushed.Task.Result;
            }
        }

        /// <summary>Set once the session's connection list shows a connected server.</summary>
        static void OnConnected(IHubProxy hub, TaskCompletionSource<bool> connected)
        {
            // Any push may arrive; only a list with a connected entry completes the source, and
            // repeats are harmless.
            hub.On<JArray>("connectionStateChanged", l => { if (l.Any(c => (bool)c["Connected"])) connected.TrySetResult(true); });
        }

        [Fact]
        public void SigningInCreatesTheProfileAndSigningInAgainFindsIt()
        {
            var user = NewUser();
            using (var anonymous = new Browser().Open())
            {
                // With no signed-in profile the hub answers null.
                Assert.Null(anonymous.Hub.Invoke<JArray>("GetColumnSetting", 0).Result);
            }
            using (var first = SignIn(user))
            {
                Assert.Contains("Signed in as", first.Get(""));
                // An empty list, not null: the profile row exists in the database.
                Assert.Empty(first.Hub.Invoke<JArray>("GetColumnSetting", 0).Result);
                // The width is saved before the browser is disposed; the next sign-in must find
                // exactly this row.
                first.Hub.Invoke("SaveGridSizeColumns", 0, "JobName", 123).Wait();
            }
            using (var again = SignIn(user))
            {
                // The page shows the claimed id without its scheme prefix.
                Assert.Contains(user.Substring("http://".Length), again.Get(""));
                Assert.Equal(123, (int)again.Hub.Invoke<JArray>("GetColumnSetting", 0).Result.Single()["Width"]);
            }
        }

        [Fact]
        public void ConnectionsAddedOrChangedAreKeptEncryptedAndComeBackAtTheNextSignIn()
        {
            var user = NewUser();
            // The 12-character tag makes hosts and passwords unique to this run, so the tag filter
            // and the file scan see only this test's values.
            var tag = Guid.NewGuid().ToString("N").Substring(0, 12);
            // A password outside ASCII comes back as it was typed.
            string hostA = "a" + tag + ".test", hostB = "b" + tag + ".test", hostC = "c" + tag + ".test", passA = "pa" + tag, passB = "pb" + tag + "äß€";
            using (var b = SignIn(user))
            {
                var added = AddConnection(b, "", hostA, passA).Single(c => (string)c["Host"] == hostA);
                // A second session of the user, started before the change, keeps the replaced row's id;
                // changing its copy still saves it.
                var pushed = new TaskCompletionSource<JArray>();
                using (var stale = SignIn(user, hub => hub.On<JArray>("connectionStateChanged", l => pushed.TrySetResult(l))))
                {
                    Assert.True(pushed.Task.Wait(30000));
                    // Changing through b replaces hostA with hostB; the stale session's first
                    // push, received before the change, still holds hostA's ConnectionId.
                    var changed = AddConnection(b, (string)added["ConnectionId"], hostB, passB);
                    Assert.DoesNotContain(changed, c => (string)c["Host"] == hostA);
                    var old = (string)pushed.Task.Result.Single(c => (string)c["Host"] == hostA)["ConnectionId"];
                    Assert.Contains(AddConnection(stale, old, hostC, passA), c => (string)c["Host"] == hostC);
                }
            }
            var back = ConnectionsPushedAtStart(user);
            // hostA must be gone rather than kept beside the new rows; ordering by name puts hostB
            // before hostC.
            Assert.Equal(new[] { hostB, hostC }, back.Select(c => (string)c["Host"]).Where(h => h.Contains(tag)).OrderBy(h => h));
            var connection = back.Single(c => (string)c["Host"] == hostB);
            Assert.Equal(hostB, (string)connection["Host"]);
            Assert.Equal(passB, (string)connection["Password"]);
            Assert.Equal("user1", (string)connection["Username"]);
            Assert.Equal(16444, (int)connection["Port"]);

            // The database holds neither the host nor the password as plain text.
            var db = Path.Combine(SiteFixture.Root, "src", "App_Data", "vc.db");
            var bytes = new StringBuilder();
            // The database file and any -wal or -journal file beside it are opened with ReadWrite
            // and Delete sharing, so they can be read while the site holds them.
            foreach (var file in new[] { db, db + "-wal", db + "-journal" }.Where(File.Exists))
                using (var s = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var m = new MemoryStream()) { s.CopyTo(m); bytes.Append(Encoding.ASCII.GetString(m.ToArray())); }
            // "user1" is stored as plain text, so finding it shows the scan reached the saved
            // rows.
            Assert.Contains("user1", bytes.ToString());
            foreach (var plain in new[] { hostA, hostB, passA, passB }) Assert.DoesNotContain(plain, bytes.ToString());
        }

        [Fact]
        public void ARemovedConnectionStaysRemoved()
        {
            var user = NewUser();
            var tag = Guid.NewGuid().ToString("N");
            using (var b = SignIn(user))
            {
                AddConnection(b, "", "keep" + tag, "p");
                var gone = AddConnection(b, "", "gone" + tag, "p").Single(c => (string)c["Host"] == "gone" + tag);
                // RemoveConnection answers the list that remains.
                var left = b.Hub.Invoke<JArray>("RemoveConnection", (string)gone["ConnectionId"]).Result;
                Assert.DoesNotContain(left, c => (string)c["Host"] == "gone" + tag);
            }
            var back = ConnectionsPushedAtStart(user);
            // A fresh user has no other connections, so the list must hold exactly the kept host.
            Assert.Equal(new[] { "keep" + tag }, back.Select(c => (string)c["Host"]).ToArray());
        }

        [Fact]
        public void GridColumnsAreSavedAndReadBackSortedByIndex()
        {
            var user = NewUser();
            using (var b = SignIn(user))
            {
                b.Hub.Invoke("SaveGridOrderColumns", 0, "JobName", 2).Wait();
                b.Hub.Invoke("SaveGridSizeColumns", 0, "JobName", 150).Wait();
                // The second width for JobName overwrites the first, so 180 must come back, in a
                // single row.
                b.Hub.Invoke("SaveGridSizeColumns", 0, "JobName", 180).Wait();
                b.Hub.Invoke("SaveGridOrderColumns", 0, "Group", 1).Wait();
                b.Hub.Invoke("SaveGridHideColumns", 0, "Group", true).Wait();
                // This save is for grid 1 and must not appear in grid 0's settings.
                b.Hub.Invoke("SaveGridSizeColumns", 1, "TaskName", 90).Wait();
            }
            using (var b = SignIn(user))
            {
                var columns = b.Hub.Invoke<JArray>("GetColumnSetting", 0).Result;
                // One row per column (a second save updates it), only this grid's, in index order.
                Assert.Equal(new[] { "Group", "JobName" }, columns.Select(c => (string)c["Name"]).ToArray());
                Assert.Equal(new[] { 1, 2 }, columns.Select(c => (int)c["Index"]).ToArray());
                // The flag passed to SaveGridHideColumns for Group reads back as its Visibility;
                // JobName, never given one, reads false.
                Assert.True((bool)columns[0]["Visibility"]);
                Assert.False((bool)columns[1]["Visibility"]);
                Assert.Equal(180, (int)columns[1]["Width"]);
            }
        }

        [Fact]
        public void ClientSettingsAreSavedAndReadBack()
        {
            var user = NewUser();
            using (var b = SignIn(user))
            {
                b.Hub.Invoke("SaveClientSettings", new { ShowJobStart = true, ShowJobEnd = true }).Wait();
                // The second save replaces the first, so ShowJobStart reads false.
                b.Hub.Invoke("SaveClientSettings", new { ShowJobStart = false, ShowJobEnd = true }).Wait();
            }
            using (var b = SignIn(user))
            {
                var settings = b.Hub.Invoke<JObject>("GetClientSettings").Result;
                Assert.False((bool)settings["ShowJobStart"]);
                Assert.True((bool)settings["ShowJobEnd"]);
            }
        }

        [Fact]
        public void ClientSettingsNeverSavedReadAsNone()
        {
            // The page reads them at every start and then shows both notices: no error may come back.
            using (var b = SignIn(NewUser()))
            {
                Assert.Null(b.Hub.Invoke<JObject>("GetClientSettings").Result);
            }
        }

        [Fact]
        public void LogoutDropsTheProfileAndClosesItsConnectionsButTheProfileStays()
        {
            var user = NewUser();
            var connected = new TaskCompletionSource<bool>();
            var disconnected = new TaskCompletionSource<string>();
            using (var b = SignIn(user, hub =>
            {
                OnConnected(hub, connected);
                hub.On<string, string>("serverDisconnected", (id, message) => disconnected.TrySetResult(id));
            }))
            {
                // Adds a local connection with admin credentials, an empty port and the first flag
                // set; Connect then uses its ConnectionId.
                var local = b.Hub.Invoke<JArray>("AddUpdateConnection", "", "localhost", "admin", "admin", "", true, false, false, false)
                    .Result.Single(c => (string)c["Host"] == "localhost");
                b.Hub.Invoke("Connect", (string)local["ConnectionId"], "admin", "admin").Wait();
                Assert.True(connected.Task.Wait(30000));
                Assert.Contains("data-connected=\"1\"", b.Get("Home/Connections"));

                // Logging out must show the signed-out page, push serverDisconnected to the
                // still-open hub, leave no connected row and leave the session with no profile, so
                // GetColumnSetting answers null.
                var page = b.Get("Home/Logout");
                Assert.Contains("data-signed-in=\"false\"", page);
                Assert.True(disconnected.Task.Wait(30000));
                Assert.DoesNotContain("data-connected=\"1\"", b.Get("Home/Connections"));
                Assert.Null(b.Hub.Invoke<JArray>("GetColumnSetting", 0).Result);
            }
            var back = ConnectionsPushedAtStart(user);
            // The saved connection outlives the logout and comes back at the next sign-in with
            // IsLocalServer set.
            Assert.Contains(back, c => (string)c["Host"] == "localhost" && (string)c["Username"] == "admin" && (bool)c["IsLocalServer"]);
        }
    }
}

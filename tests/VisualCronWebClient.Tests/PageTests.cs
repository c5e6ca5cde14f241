/*
 * Drives the web client's HTTP endpoints end to end through a Browser, whose Http client posts
 * forms and issues GETs and whose Hub proxy invokes hub methods. Send, Post, GetResponse and GetOk
 * wrap the blocking calls and, except GetResponse, assert 200 OK, so most tests only read bodies.
 * JobId finds a job by name over the hub, and Until polls a condition for up to a minute. Tests
 * that need a live server use HubTests.Page().Connect with a port of their own and take its
 * Browser and ServerId; the rest use a plain Browser, opened with Open when the hub is needed.
 * Being in the "site" collection, these tests never run in parallel with the other site tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace VisualCronWebClient.Tests
{
    /// <summary>
    /// The page's HTTP side: the Index and Login pages, the partial views, the grid reads, the
    /// icon actions and the static files the page loads.
    /// </summary>
    [Collection("site")]
    public class PageTests
    {
        /// <summary>
        /// Returns the body text only after asserting 200 OK, so a failing status fails the test
        /// here rather than later as a JSON parse error.
        /// </summary>
        private static string Send(Browser browser, string path, string[] form)
        {
            // form is a flat name, value, name, value array, so its length must be even: {
            // "serverId", "s-1", "type", "0" } becomes two pairs.
            var pairs = new List<KeyValuePair<string, string>>();
            for (var i = 0; i < form.Length; i += 2) pairs.Add(new KeyValuePair<string, string>(form[i], form[i + 1]));
            // Every helper blocks on Result, which keeps each test straight-line code.
            var response = browser.Http.PostAsync(path, new FormUrlEncodedContent(pairs)).Result;
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return response.Content.ReadAsStringAsync().Result;
        }

        /// <summary>
        /// The grid reads answer an object whose Data holds the rows and whose Total holds the full
        /// count.
        /// </summary>
        private static JToken Post(Browser browser, string path, params string[] form)
        {
            return JToken.Parse(Send(browser, path, form));
        }

        /// <summary>
        /// Leaves the status unchecked, for tests that expect a refusal or that read headers and
        /// bytes.
        /// </summary>
        private static HttpResponseMessage GetResponse(Browser browser, string path)
        {
            return browser.Http.GetAsync(path).Result;
        }

        private static string GetOk(Browser browser, string path)
        {
            var response = GetResponse(browser, path);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return response.Content.ReadAsStringAsync().Result;
        }

        /// <summary>
        /// Takes the Id of the first job whose JobName matches exactly; First throws when no job
        /// has that name, which fails the test.
        /// </summary>
        private static string JobId(Browser browser, string serverId, string name)
        {
            return browser.Hub.Invoke<JArray>("GetJobs", serverId).Result.First(j => (string)j["JobName"] == name)["Id"].ToString();
        }

        /// <summary>
        /// Checks the condition first, so one that already holds returns at once; otherwise it
        /// sleeps 300 ms between checks and fails with the message once 60 seconds have passed.
        /// </summary>
        private static void Until(Func<bool> condition, string what)
        {
            var deadline = DateTime.UtcNow.AddSeconds(60);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < deadline, what);
                Thread.Sleep(300);
            }
        }

        /// <summary>
        /// A grid read sorted by name in Kendo's "Field-desc" form comes back in that order; page 2
        /// of size 2 is that order's third and fourth rows with the full Total; every icon the
        /// cells link answers.
        /// </summary>
        private static void ReadsSortedPagedWithIcons(Browser browser, string action, string nameField, int total, params string[] form)
        {
            // The caller's form gets sort=Name-desc appended; Total and the row count must both
            // equal total, so this read is unpaged.
            var all = Post(browser, action, form.Concat(new[] { "sort", nameField + "-desc" }).ToArray());
            var names = all["Data"].Select(r => (string)r[nameField]).ToList();
            Assert.Equal(total, (int)all["Total"]);
            Assert.Equal(total, names.Count);
            // The NotEqual check fails when ascending and descending order coincide, for instance
            // with one row or all names alike, so the fixture data must make the sort visible.
            Assert.Equal(names.OrderByDescending(n => n, StringComparer.InvariantCulture), names);
            Assert.NotEqual(names.OrderBy(n => n, StringComparer.InvariantCulture), names);

            // Pages start at 1: page 2 of size 2 skips two rows and takes up to two. For five jobs
            // that is rows 3 and 4; for three tasks Take(2) yields only the third row. Total stays
            // the full count in both cases.
            var page = Post(browser, action, form.Concat(new[] { "sort", nameField + "-desc", "page", "2", "pageSize", "2" }).ToArray());
            Assert.Equal(total, (int)page["Total"]);
            Assert.Equal(names.Skip(2).Take(2), page["Data"].Select(r => (string)r[nameField]));

            // Only single-quoted src attributes in img tags match. Distinct fetches each icon URL
            // once, and NotEmpty requires at least one cell to carry an icon.
            var sources = Regex.Matches(all["Data"].ToString(), "<img[^>]* src='([^']+)'").Cast<Match>()
                .Select(m => m.Groups[1].Value).Distinct().ToList();
            Assert.NotEmpty(sources);
            foreach (var source in sources)
                Assert.True(GetResponse(browser, source).StatusCode == HttpStatusCode.OK, source + " does not answer");
        }

        /// <summary>
        /// An anonymous visit: the page must be marked signed out, link to Login, carry every
        /// container id, and give the jobs and tasks grids their read URLs.
        /// </summary>
        [Fact]
        public void IndexShowsTheLoginStateAndThePlacesThePageFills()
        {
            using (var browser = new Browser())
            {
                // The empty path requests the site root.
                var page = GetOk(browser, "");
                Assert.Contains("data-signed-in=\"false\"", page);
                Assert.Contains("href=\"/Home/Login\"", page);
                foreach (var place in new[] { "connections", "servers", "jobsTable", "tasksTable", "output", "history", "window", "popup" })
                    Assert.Contains("id=\"" + place + "\"", page);
                Assert.Contains("data-url=\"/Home/JobsRead\"", page);
                Assert.Contains("data-url=\"/Home/TasksRead\"", page);
            }
        }

        /// <summary>
        /// On a plain visit with no failed sign-in, the page must offer every sign-in route and
        /// carry no loginError marker.
        /// </summary>
        [Fact]
        public void LoginPageOffersEachWayToSignIn()
        {
            using (var browser = new Browser())
            {
                var page = GetOk(browser, "Home/Login");
                foreach (var link in new[] { "/Home/LogOn", "/Home/LoginGoogleOpenId", "/Home/LoginLiveOpenId", "/Home/Facebook" })
                    Assert.Contains(link, page);
                Assert.DoesNotContain("loginError", page);
            }
        }

        [Fact]
        public void ConnectionsAndServerTreeShowTheConnectedServer()
        {
            using (var page = new HubTests.Page().Connect(18401))
            {
                var browser = page.Browser;
                var serverId = page.ServerId;
                var connections = GetOk(browser, "Home/Connections");
                // Only the opening tag of the row for this server id is kept, so the connected and
                // port checks cannot pass on another row; with no match Value is empty and both
                // checks fail.
                var row = Regex.Match(connections, "<tr data-connection-id[^>]*data-server-id=\"" + serverId + "\"[^>]*>").Value;
                Assert.Contains("data-connected=\"1\"", row);
                Assert.Contains("data-port=\"18401\"", row);

                // The tree partial takes the server name and id in the query; its output must
                // carry the name, the text scheduler-demo, the connected port and the running-jobs
                // window button.
                var tree = GetOk(browser, "Home/TreeServersPartial?server=Demo&serverId=" + serverId);
                Assert.Contains("Demo", tree);
                Assert.Contains("scheduler-demo", tree);
                Assert.Contains("18401", tree);
                Assert.Contains("data-window=\"btnRunningJobs\"", tree);
            }
        }

        [Fact]
        public void DialogPartialsServeTheirControls()
        {
            // Each partial needs only an opened browser, with no server connected.
            using (var browser = new Browser().Open())
            {
                Assert.Contains("id=\"jobMenu\"", GetOk(browser, "Home/ContextMenuLoader"));
                Assert.Contains("id=\"outputStd\"", GetOk(browser, "Home/GetOutput"));
                Assert.Contains("id=\"histFrom\"", GetOk(browser, "Home/JobLogHistory"));
                Assert.Contains("id=\"popupDialog\"", GetOk(browser, "Home/PopupTask"));
            }
        }

        [Fact]
        public void GetWindowObjectServesEachWindowAndRefusesAnUnknownOne()
        {
            using (var browser = new Browser().Open())
            {
                // Each known window type must echo its type and server id on its root element; s-1
                // need not be a real server for this.
                foreach (var type in new[] { "btnCertificates", "btnConditions", "btnConnections", "btnCredentials", "btnNetDrives",
                    "btnNotification", "btnPgpKeyRings", "btnVariables", "btnClientConnections", "btnRunningJobs", "btnClientSettings" })
                {
                    var window = GetOk(browser, "Home/GetWindowObject?serverId=s-1&objectType=" + type);
                    Assert.Contains("data-window=\"" + type + "\" data-server-id=\"s-1\"", window);
                }
                // An objectType outside the known list answers 500 rather than an empty window.
                Assert.Equal(HttpStatusCode.InternalServerError,
                    GetResponse(browser, "Home/GetWindowObject?serverId=s-1&objectType=btnNothing").StatusCode);
            }
        }

        [Fact]
        public void JobsReadSortsPagesAndLinksItsIcons()
        {
            using (var page = new HubTests.Page().Connect(18402))
            {
                var browser = page.Browser;
                var serverId = page.ServerId;
                // The connected server offers five jobs.
                ReadsSortedPagedWithIcons(browser, "Home/JobsRead", "JobName", 5, "serverId", serverId);
            }
        }

        [Fact]
        public void TasksReadSortsPagesAndLinksItsIcons()
        {
            using (var page = new HubTests.Page().Connect(18403))
            {
                var browser = page.Browser;
                var serverId = page.ServerId;
                // TasksRead needs both the server and the job; "Loop three times" has three tasks,
                // so page 2 holds one row.
                var jobId = JobId(browser, serverId, "Loop three times");
                ReadsSortedPagedWithIcons(browser, "Home/TasksRead", "TaskName", 3, "serverId", serverId, "jobId", jobId);
            }
        }

        [Fact]
        public void ServerObjectReadsGiveEachTypesObjects()
        {
            using (var page = new HubTests.Page().Connect(18404))
            {
                var browser = page.Browser;
                var serverId = page.ServerId;
                // Types 0 through 6 are each read with other=cs1, and each must give exactly two
                // rows and a Total of two.
                for (var type = 0; type <= 6; type++)
                {
                    var result = Post(browser, "Home/ServerObjectsReader", "serverId", serverId, "type", type.ToString(), "other", "cs1");
                    Assert.True((int)result["Total"] == 2 && result["Data"].Count() == 2, "type " + type + ": " + result);
                }
                // The tree view reads (PGP key rings, variables) allow GET; the grid reads do not.
                Assert.Equal(new[] { "Partners", "Internal" },
                    JArray.Parse(GetOk(browser, "Home/ServerObjectsTreeView?type=7&serverId=" + serverId)).Select(x => (string)x["Name"]));
                // Tree-view reads answer a bare JSON array of nodes rather than a Data and Total
                // object.
                Assert.Equal(new[] { "BackupDir", "RetryCount" },
                    JArray.Parse(GetOk(browser, "Home/ServerObjectsTreeView?type=8&serverId=" + serverId)).Select(x => (string)x["Name"]));
                // The test only requires that a GET to a grid read is not answered OK; it does not
                // fix which status comes back.
                Assert.NotEqual(HttpStatusCode.OK, GetResponse(browser, "Home/JobsRead?serverId=" + serverId).StatusCode);
            }
        }

        [Fact]
        public void ClientConnectionsReaderListsThisClient()
        {
            using (var page = new HubTests.Page().Connect(18405))
            {
                var browser = page.Browser;
                var serverId = page.ServerId;
                // The session's own client connection is always listed, so at least one row must
                // come back.
                var result = Post(browser, "Home/ClientConnectionsReader", "serverId", serverId);
                Assert.True((int)result["Total"] >= 1 && result["Data"].Any(), result.ToString());
            }
        }

        [Fact]
        public void RunningJobsReaderShowsARunningJobInEachStyle()
        {
            using (var page = new HubTests.Page().Connect(18406))
            {
                var browser = page.Browser;
                var serverId = page.ServerId;
                var jobId = JobId(browser, serverId, "Long running");
                // Wait(60000) returns false on timeout and its result is ignored; a slow start
                // surfaces in the Until below instead.
                browser.Hub.Invoke("RunJob", serverId, jobId, "").Wait(60000);
                // The finally block stops the job even when an assertion fails, so the
                // long-running job does not keep running on that server after the test.
                try
                {
                    JToken jobs = null;
                    // The lambda assigns jobs, so the last read, which listed the job, is reused
                    // below to find its UniqueId.
                    Until(() => (jobs = Post(browser, "Home/RunningJobsReader", "serverId", serverId, "type", "0"))["Data"]
                        .Any(r => (string)r["Name"] == "Long running"), "the running job is not listed");
                    var uniqueId = (string)jobs["Data"].First(r => (string)r["Name"] == "Long running")["UniqueId"];
                    // Type 0 with other set to a run's UniqueId lists that run's tasks.
                    var tasks = Post(browser, "Home/RunningJobsReader", "serverId", serverId, "type", "0", "other", uniqueId);
                    Assert.Contains("Sleep 30", tasks["Data"].Select(r => (string)r["Name"]));
                    // Process rows can appear later than the job row, so types 1 and 2 are polled
                    // together until each has a row.
                    Until(() => Post(browser, "Home/RunningJobsReader", "serverId", serverId, "type", "1")["Data"].Any()
                        && Post(browser, "Home/RunningJobsReader", "serverId", serverId, "type", "2")["Data"].Any(),
                        "job and task processes are not listed");
                }
                finally
                {
                    browser.Hub.Invoke("StopJob", serverId, jobId).Wait(60000);
                }
            }
        }

        [Fact]
        public void CheckTaskHistoryExistAnswersPerRunAndDropsBadGuids()
        {
            using (var page = new HubTests.Page().Connect(18407))
            {
                var browser = page.Browser;
                var serverId = page.ServerId;
                var jobId = JobId(browser, serverId, "Hello world");
                browser.Hub.Invoke("RunJob", serverId, jobId, "").Wait(60000);
                // The history is asked for today's local date only, from and to, and the first
                // Success entry is taken as the run.
                var today = DateTime.Now.ToString("yyyy-MM-dd");
                JToken run = null;
                Until(() => (run = browser.Hub.Invoke<JArray>("GetJobHistory", serverId, jobId, today, today).Result
                    .FirstOrDefault(h => (string)h["Result"] == "Success")) != null, "the run is not in the history");

                // Three entries: the real run's ExecutionId, a string that is not a guid, and a
                // fresh random guid no run has.
                var body = new JObject { ["jobsData"] = new JArray(
                    new JObject { ["serverId"] = serverId, ["jobId"] = jobId, ["guid"] = (string)run["ExecutionId"], ["position"] = 0 },
                    new JObject { ["serverId"] = serverId, ["jobId"] = jobId, ["guid"] = "not a guid", ["position"] = 1 },
                    new JObject { ["serverId"] = serverId, ["jobId"] = jobId, ["guid"] = Guid.NewGuid().ToString(), ["position"] = 2 }) };
                // This action takes a JSON body rather than a form.
                var response = browser.Http.PostAsync("Home/CheckTaskHistoryExist",
                    new StringContent(body.ToString(), Encoding.UTF8, "application/json")).Result;
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                var answer = JArray.Parse(response.Content.ReadAsStringAsync().Result);
                // The unparsable guid is dropped from the answer entirely, so position 1 is
                // absent; the real run answers true and the random guid false. Compared as compact
                // JSON, so names, casing and order must match exactly.
                Assert.Equal("[{\"exist\":true,\"positionId\":0},{\"exist\":false,\"positionId\":2}]",
                    answer.ToString(Newtonsoft.Json.Formatting.None));
            }
        }

        [Fact]
        public void IconActionsAnswerPngImages()
        {
            using (var browser = new Browser())
            {
                // Each icon action must answer image/png with a body that starts with the first
                // four bytes of the PNG signature.
                foreach (var path in new[] { "Home/GetTaskIcon?taskType=Execute", "Home/GetConnectionTypeIcon?type=FTP",
                    "Home/GetConditionTypeIcon?type=FileExists" })
                {
                    var response = GetResponse(browser, path);
                    Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                    Assert.Equal("image/png", response.Content.Headers.ContentType.MediaType);
                    Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, response.Content.ReadAsByteArrayAsync().Result.Take(4));
                }
            }
        }

        [Fact]
        public void ThePagesStaticFilesAreServedButBinIsNot()
        {
            using (var browser = new Browser())
            {
                // Every script, style and image the page loads must answer OK, while a request
                // into bin must answer 404.
                foreach (var path in new[] { "Scripts/visualcron.js", "Scripts/vendor/jquery.js", "Scripts/vendor/jquery.signalR.js",
                    "Content/Site.css", "Content/images/ActivityTrue.gif", "Content/images/connected.ico", "Content/images/disconnected.ico" })
                    Assert.True(GetResponse(browser, path).StatusCode == HttpStatusCode.OK, path);
                Assert.Equal(HttpStatusCode.NotFound, GetResponse(browser, "bin/VisualCronWebClient.dll").StatusCode);
            }
        }

        [Fact]
        public void ReadsForAServerNotInTheSessionAreEmpty()
        {
            // The server and job ids are not in the session; Send keeps the raw body so a failure
            // message can show it.
            using (var browser = new Browser().Open())
            {
                foreach (var read in new[] { "JobsRead", "TasksRead", "ServerObjectsReader?type=0", "ClientConnectionsReader", "RunningJobsReader?type=0" })
                {
                    var body = Send(browser, "Home/" + read, new[] { "serverId", "unknown", "jobId", "unknown" });
                    var result = JToken.Parse(body);
                    // Each read must answer 200 with Total 0 and no rows rather than an error.
                    Assert.True((int)result["Total"] == 0 && !result["Data"].Any(), read + ": " + body);
                }
                // The tree view answers an empty array for an unknown server.
                Assert.Equal("[]", GetOk(browser, "Home/ServerObjectsTreeView?type=8&serverId=unknown"));
            }
        }
    }
}

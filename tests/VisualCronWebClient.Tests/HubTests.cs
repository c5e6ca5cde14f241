/*
 * Drives the web client's hub end to end through a Browser, the way one open page would. Each Page
 * opens the hub, subscribes to every push name in Pushes and records each push with its arguments
 * in arrival order. Tests call hub methods with Call and then wait with Push for the push that
 * shows the effect. Page.Connect has to run before anything that passes ServerId, because it takes
 * the server id from the serverConnected push. Count only looks at pushes already received, so
 * tests that check a push was not repeated sleep first to let late pushes arrive. All tests are in
 * the "site" collection, so xUnit runs them one at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace VisualCronWebClient.Tests
{
    /// <summary>
    /// The jobs of the hub against the scheduler stand-in. Each test connects to its own port of
    /// 127.0.0.1: every host:port is a server of its own, so what a test changes there reaches no
    /// other test.
    /// </summary>
    [Collection("site")]
    public class HubTests
    {
        /// <summary>
        /// Today is the date as yyyy-MM-dd, taken once when the class is first used. The history
        /// tests give it as both the from and the to date, so the range is that one day.
        /// </summary>
        private static readonly string Today = DateTime.Now.ToString("yyyy-MM-dd");

        /// <summary>
        /// The list from AddUpdateConnection already holds one connection before the add, so adding
        /// one gives two rows.
        /// </summary>
        [Fact]
        public void ConnectionsAreAddedUpdatedAndRemovedButTheLastOneStays()
        {
            using (var page = new Page())
            {
                var list = page.AddConnection("127.0.0.1", 17001, "admin");
                Assert.Equal(2, list.Count);
                var id = Page.IdOf(list, 17001);
                // Passing the id back updates that row in place. The count stays 2 and the row's
                // Name becomes user@host:port, here viewer@::1:17002.
                list = page.AddConnection("::1", 17002, "viewer", id);
                Assert.Equal(2, list.Count);
                Assert.Equal("viewer@::1:17002", (string)list.Single(c => (string)c["ConnectionId"] == id)["Name"]);
                // Each RemoveConnection returns what is left. Removing the updated row leaves one,
                // and asking to remove that last one returns it unchanged.
                var last = (string)page.Call<JArray>("RemoveConnection", id).Single()["ConnectionId"];
                Assert.Equal(last, (string)page.Call<JArray>("RemoveConnection", last).Single()["ConnectionId"]);
            }
        }

        /// <summary>
        /// The demo server reports the computer name scheduler-demo and holds five jobs. After
        /// Disconnect, the same server id lists no jobs, and a second Disconnect of that connection
        /// returns false.
        /// </summary>
        [Fact]
        public void ConnectsAndDisconnects()
        {
            using (var page = new Page().Connect(17010))
            {
                Assert.Equal("scheduler-demo", (string)page.Push("serverConnected")[0]["ComputerName"]);
                Assert.Equal(5, page.Call<JArray>("GetJobs", page.ServerId).Count);
                Assert.True(page.Call<bool>("Disconnect", page.ConnectionId));
                Assert.Equal(page.ServerId, (string)page.Push("serverDisconnected")[0]);
                Assert.Empty(page.Call<JArray>("GetJobs", page.ServerId));
                Assert.False(page.Call<bool>("Disconnect", page.ConnectionId));
            }
        }

        /// <summary>
        /// connectionError pushes the connection id and a flag. The flag is true for a refused
        /// password and false when the host cannot be reached, so the page can tell a login failure
        /// from a network one. The .invalid domain never resolves.
        /// </summary>
        [Fact]
        public void AWrongPasswordIsALoginErrorAndAnUnknownHostIsNot()
        {
            using (var page = new Page())
            {
                var id = Page.IdOf(page.AddConnection("127.0.0.1", 17011, "admin"), 17011);
                page.Call("Connect", id, "admin", "wrong");
                Assert.True((bool)page.Push("connectionError", a => (string)a[0] == id)[1]);
                var unknown = Page.IdOf(page.AddConnection("nohost.invalid", 17012, "admin"), 17012);
                page.Call("Connect", unknown, "admin", "admin");
                Assert.False((bool)page.Push("connectionError", a => (string)a[0] == unknown)[1]);
            }
        }

        /// <summary>
        /// Each ServerState call is followed by a wait for the serverStateChange push carrying the
        /// new state, so GetServerState is read only after the server has reported the change.
        /// </summary>
        [Fact]
        public void ServerIsTurnedOffAndOn()
        {
            using (var page = new Page().Connect(17020))
            {
                page.Call("ServerState", page.ServerId, false);
                page.Push("serverStateChange", a => (string)a[0] == page.ServerId && !(bool)a[1]);
                Assert.False(page.Call<bool>("GetServerState", page.ServerId));
                page.Call("ServerState", page.ServerId, true);
                page.Push("serverStateChange", a => (string)a[0] == page.ServerId && (bool)a[1]);
                Assert.True(page.Call<bool>("GetServerState", page.ServerId));
            }
        }

        /// <summary>
        /// The returned text must parse to a time within two minutes of the test's own clock. An
        /// unknown server id gives null rather than an error.
        /// </summary>
        [Fact]
        public void ServerTimeIsTheCurrentTime()
        {
            using (var page = new Page().Connect(17021))
            {
                var text = page.Call<string>("GetCurrentServerTime", page.ServerId);
                Assert.True(DateTime.TryParse(text, out var time) && Math.Abs((time - DateTime.Now).TotalMinutes) < 2, text);
                Assert.Null(page.Call<string>("GetCurrentServerTime", "no-such-server"));
            }
        }

        /// <summary>
        /// Jobs come back in the server's order, and the fifth, Loop three times, reads as
        /// inactive. Tasks keep their order too, including the one named Skipped. An unknown server
        /// id gives an empty list, not an error.
        /// </summary>
        [Fact]
        public void ListsJobsAndTheirTasksInOrder()
        {
            using (var page = new Page().Connect(17030))
            {
                var jobs = page.Call<JArray>("GetJobs", page.ServerId);
                Assert.Equal(new[] { "Hello world", "Failing job", "Long running", "Ask the operator", "Loop three times" },
                             jobs.Select(j => (string)j["JobName"]));
                Assert.Equal("False", (string)jobs[4]["Active"]);
                var tasks = page.Call<JArray>("GetTasks", page.ServerId, (string)jobs[0]["Id"]);
                Assert.Equal(new[] { "Say hello", "Print date", "Skipped" }, tasks.Select(t => (string)t["TaskName"]));
                Assert.Empty(page.Call<JArray>("GetJobs", "no-such-server"));
            }
        }

        /// <summary>
        /// jobUpdated carries the job as its second argument. The test waits for the push where
        /// Active has turned False, checks that ModifiedByStr names the connected admin as
        /// Administrator, then reads the list again to see the change kept.
        /// </summary>
        [Fact]
        public void JobIsDeactivatedAndActivatedWithUpdatePushes()
        {
            using (var page = new Page().Connect(17040))
            {
                var id = (string)page.Job("Hello world")["Id"];
                page.Call("DeactivateJob", page.ServerId, id);
                var pushed = page.Push("jobUpdated", a => (string)a[1]["Id"] == id && (string)a[1]["Active"] == "False")[1];
                Assert.Equal("Administrator", (string)pushed["ModifiedByStr"]);
                Assert.Equal("False", (string)page.Job("Hello world")["Active"]);
                page.Call("ActivateJob", page.ServerId, id);
                page.Push("jobUpdated", a => (string)a[1]["Id"] == id && (string)a[1]["Active"] == "True");
            }
        }

        /// <summary>
        /// DeactivateTask and ActivateTask need the job id as well as the task id. The taskUpdated
        /// push carries the task as its third argument, and the wait is for the one with the new
        /// Active value.
        /// </summary>
        [Fact]
        public void TaskIsDeactivatedAndActivatedWithUpdatePushes()
        {
            using (var page = new Page().Connect(17041))
            {
                var task = page.TaskOf(page.Job("Hello world"), "Say hello");
                var id = (string)task["TaskId"];
                page.Call("DeactivateTask", page.ServerId, (string)task["JobId"], id);
                page.Push("taskUpdated", a => (string)a[2]["TaskId"] == id && (string)a[2]["Active"] == "False");
                Assert.Equal("False", (string)page.TaskOf(page.Job("Hello world"), "Say hello")["Active"]);
                page.Call("ActivateTask", page.ServerId, (string)task["JobId"], id);
                page.Push("taskUpdated", a => (string)a[2]["TaskId"] == id && (string)a[2]["Active"] == "True");
            }
        }

        [Fact]
        public void RunningAJobNotifiesAndOnceHistoryIsOpenPushesStartsAndEndsOnce()
        {
            using (var page = new Page().Connect(17050))
            {
                var id = (string)page.Job("Hello world")["Id"];
                // Before any history is opened, a run sends only jobNotification pushes: the third
                // argument is true at the start and false at the end. After a 500 ms wait there is
                // still no jobStarted.
                page.Call("RunJob", page.ServerId, id, "");
                page.Push("jobNotification", a => (string)a[0] == "Hello world" && (bool)a[2]);
                page.Push("jobNotification", a => (string)a[0] == "Hello world" && !(bool)a[2]);
                Thread.Sleep(500);
                Assert.Equal(0, page.Count("jobStarted"));

                // Opening the history twice must not double the pushes.
                page.Call<JArray>("GetJobHistory", page.ServerId, id, Today, Today);
                page.Call<JArray>("GetJobHistory", page.ServerId, id, Today, Today);
                // On this second run, each start and end push must arrive exactly once. That means
                // one jobStarted and one jobEnded, plus two taskStarted and two taskEnded, one for
                // each task that runs; Skipped gives none.
                page.Call("RunJob", page.ServerId, id, "");
                var started = page.Push("jobStarted")[1];
                // The jobStarted push for the new run already carries Result Running and ExitCode
                // 0.
                Assert.Equal("Running", (string)started["Result"]);
                Assert.Equal("0", (string)started["ExitCode"]);
                Assert.Equal("Success", (string)page.Push("jobEnded")[1]["Result"]);
                // Waiting for the taskEnded of Print date, the last task, before sleeping and
                // counting means a missing push is seen as a wrong count rather than as a race.
                page.Push("taskEnded", a => (string)a[1]["Name"] == "Print date");
                Thread.Sleep(500);
                Assert.Equal(new[] { 1, 2, 2, 1 }, new[] { "jobStarted", "taskStarted", "taskEnded", "jobEnded" }.Select(n => page.Count(n)));
            }
        }

        /// <summary>
        /// Before any run, the output call returns the text No output. After RunTask the task ends
        /// as Failure with exit code 3. Type 0 returns what the command wrote to standard output,
        /// and type 1 what it wrote to standard error.
        /// </summary>
        [Fact]
        public void RunningATaskGivesTheCommandsOutputAndError()
        {
            using (var page = new Page().Connect(17060))
            {
                var task = page.TaskOf(page.Job("Failing job"), "Echo and fail");
                var id = (string)task["TaskId"];
                Assert.Equal("No output", page.Output(task, 0));
                page.Call("RunTask", page.ServerId, (string)task["JobId"], id);
                var done = page.Push("taskUpdated", a => (string)a[2]["TaskId"] == id && (string)a[2]["Result"] == "Failure")[2];
                Assert.Equal(3, (int)done["ExitCode"]);
                Assert.Equal("to standard output\n", page.Output(task, 0));
                Assert.Equal("to standard error\n", page.Output(task, 1));
            }
        }

        [Fact]
        public void StoppingAJobEndsItsCommand()
        {
            using (var page = new Page().Connect(17070))
            {
                var id = (string)page.Job("Long running")["Id"];
                page.Call("RunJob", page.ServerId, id, "");
                page.Push("taskUpdated", a => (string)a[2]["Result"] == "Running");
                // "Running" is pushed when the shell starts; give it time to print before the stop.
                Thread.Sleep(1000);
                // The clock starts just before StopJob. The job must be pushed back to Waiting
                // within 15 s of the stop, and a stopped job ends with Result Failure.
                var stopped = DateTime.UtcNow;
                page.Call("StopJob", page.ServerId, id);
                var job = page.Push("jobUpdated", a => (string)a[1]["Id"] == id && (string)a[1]["Status"] == "Waiting")[1];
                Assert.True(DateTime.UtcNow - stopped < TimeSpan.FromSeconds(15));
                Assert.Equal("Failure", (string)job["Result"]);
            }
        }

        [Fact]
        public void StoppingATaskEndsItsCommand()
        {
            using (var page = new Page().Connect(17071))
            {
                var task = page.TaskOf(page.Job("Long running"), "Sleep 30");
                var id = (string)task["TaskId"];
                page.Call("RunTask", page.ServerId, (string)task["JobId"], id);
                page.Push("taskUpdated", a => (string)a[2]["Result"] == "Running");
                // "Running" is pushed when the shell starts; give it time to print before the stop.
                Thread.Sleep(1000);
                // Stopping only the task must end it as Failure within 15 s. What the command
                // printed before the stop (sleeping, then a newline) is kept as its output, which
                // is why the test waits a second before stopping.
                var stopped = DateTime.UtcNow;
                page.Call("StopTask", page.ServerId, (string)task["JobId"], id);
                page.Push("taskUpdated", a => (string)a[2]["TaskId"] == id && (string)a[2]["Result"] == "Failure");
                Assert.True(DateTime.UtcNow - stopped < TimeSpan.FromSeconds(15));
                Assert.Equal("sleeping\n", page.Output(task, 0));
            }
        }

        /// <summary>
        /// Hello world starts with three tasks, so two are left once Print date is removed. The
        /// taskRemoved push carries the removed task as its third argument.
        /// </summary>
        [Fact]
        public void RemovingATaskPushesItsRemoval()
        {
            using (var page = new Page().Connect(17080))
            {
                var job = page.Job("Hello world");
                var id = (string)page.TaskOf(job, "Print date")["TaskId"];
                page.Call("RemoveTask", page.ServerId, (string)job["Id"], id);
                page.Push("taskRemoved", a => (string)a[2]["TaskId"] == id);
                Assert.Equal(2, page.Call<JArray>("GetTasks", page.ServerId, (string)job["Id"]).Count);
            }
        }

        /// <summary>
        /// jobRemoved carries the removed job as its second argument, and a fresh GetJobs no longer
        /// lists its id.
        /// </summary>
        [Fact]
        public void RemovingAJobPushesItsRemoval()
        {
            using (var page = new Page().Connect(17081))
            {
                var id = (string)page.Job("Hello world")["Id"];
                page.Call("RemoveJob", page.ServerId, id);
                page.Push("jobRemoved", a => (string)a[1]["Id"] == id);
                Assert.DoesNotContain(page.Call<JArray>("GetJobs", page.ServerId), j => (string)j["Id"] == id);
            }
        }

        [Fact]
        public void HistoryListsARunOfTheDateRangeItsTasksAndTheirOutput()
        {
            using (var page = new Page().Connect(17090))
            {
                var id = (string)page.Job("Failing job")["Id"];
                // The run is finished once its job is pushed back to Waiting, and only then is
                // history read. Today holds exactly one run: it failed with exit code 3, read as
                // the text 3. A range of yesterday alone finds nothing.
                page.Call("RunJob", page.ServerId, id, "");
                page.Push("jobUpdated", a => (string)a[1]["Id"] == id && (string)a[1]["Status"] == "Waiting");
                var run = page.Call<JArray>("GetJobHistory", page.ServerId, id, Today, Today).Single();
                Assert.Equal("Failure", (string)run["Result"]);
                Assert.Equal("3", (string)run["ExitCode"]);
                var yesterday = DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd");
                Assert.Empty(page.Call<JArray>("GetJobHistory", page.ServerId, id, yesterday, yesterday));

                // Task rows of that run are found by its ExecutionId. The OutputErr column shows
                // the prompt Double click to open instead of the text, while GetHistoryOutputValue
                // with type 1 returns the standard error itself.
                var execution = (string)run["ExecutionId"];
                var task = page.Call<JArray>("GetTaskHistory", page.ServerId, id, execution).Single();
                Assert.Equal("Echo and fail", (string)task["Name"]);
                Assert.Equal("Double click to open", (string)task["OutputErr"]);
                var output = page.Call<JObject>("GetHistoryOutputValue", page.ServerId, (string)task["TaskId"], execution, 1);
                Assert.Equal("to standard error\n", (string)output["Output"]);
            }
        }

        [Fact]
        public void RunningJobsAreListedInTheThreeViewStyles()
        {
            using (var page = new Page().Connect(17100))
            {
                // Two jobs, so that the order shows which rows belong to which job.
                var ids = new[] { "Long running", "Ask the operator" }.Select(name => (string)page.Job(name)["Id"]).ToArray();
                // Each job is started, and its task is pushed as Running, before the next job
                // starts. That fixes the listing order to start order. In the push, a[1] is the
                // job id.
                foreach (var id in ids)
                {
                    page.Call("RunJob", page.ServerId, id, "");
                    page.Push("taskUpdated", a => (string)a[1] == id && (string)a[2]["Result"] == "Running");
                }
                // rows turns each row of one view style into its GridType and Name, such as 0 Long
                // running.
                Func<int, IEnumerable<string>> rows = style => page.Call<JArray>("GetRunningJobs", page.ServerId, style)
                    .Select(r => (int)r["GridType"] + " " + r["Name"]);
                // Style 0 lists each job as type 0, then its task as type 1 and again as type 3.
                // Style 1 lists the job as type 2, then the task as type 3. Style 2 lists the
                // running tasks alone, as type 3.
                Assert.Equal(new[] { "0 Long running", "1 Sleep 30", "3 Sleep 30", "0 Ask the operator", "1 Confirm", "3 Confirm" }, rows(0));
                Assert.Equal(new[] { "2 Long running", "3 Sleep 30", "2 Ask the operator", "3 Confirm" }, rows(1));
                Assert.Equal(new[] { "3 Sleep 30", "3 Confirm" }, rows(2));
                // While both jobs run, CheckRunningJobExist reports every listed row as existing.
                // Once both are stopped and back to Waiting, it returns no rows at all.
                Assert.True(page.Call<JArray>("CheckRunningJobExist", page.ServerId, 0).All(r => (bool)r["Exist"]));
                foreach (var id in ids)
                {
                    page.Call("StopJob", page.ServerId, id);
                    page.Push("jobUpdated", a => (string)a[1]["Id"] == id && (string)a[1]["Status"] == "Waiting");
                }
                Assert.Empty(page.Call<JArray>("CheckRunningJobExist", page.ServerId, 0));
            }
        }

        [Fact]
        public void ChecksTellWhichJobsHaveTasksAndWhichConditionSetsHaveConditions()
        {
            using (var page = new Page().Connect(17110))
            {
                // CheckTaskExist takes rows of server id, job id, guid and position, and answers,
                // row by row, whether the job has tasks. Hello world gives true; an id that
                // matches no job gives false.
                var rows = new[] { (string)page.Job("Hello world")["Id"], "no-such-job" }
                    .Select(id => new { serverId = page.ServerId, jobId = id, guid = "", position = 0 });
                Assert.Equal(new[] { true, false }, page.Call<JArray>("CheckTaskExist", rows).Select(c => (bool)c["Exist"]));
                // CheckConditionsExist lists each condition set of the server with whether it
                // holds conditions: cs1 does, cs2 does not.
                var sets = page.Call<JArray>("CheckConditionsExist", page.ServerId);
                Assert.Equal(new[] { "cs1 True", "cs2 False" }, sets.Select(c => c["Id"] + " " + c["Exist"]));
            }
        }

        [Fact]
        public void ClientConnectionsAreUpdatedLiveAfterAddEventHandler()
        {
            using (var page = new Page().Connect(17120))
            {
                // After AddEventHandler with btnClientConnections, changes to the server's client
                // connection list reach this page tagged with that name in the third argument.
                page.Call("AddEventHandler", "btnClientConnections", page.ServerId);
                // A second page on the same port joins the same server. Its connect and its
                // disconnect therefore reach the first page as serverObjectAdded and
                // serverObjectRemoved.
                using (var other = new Page().Connect(17120))
                {
                    // This page's own connection was added before its handler, so only the other's is pushed.
                    Func<JToken[], bool> isOther = a => (string)a[0] == page.ServerId && (string)a[2] == "btnClientConnections";
                    page.Push("serverObjectAdded", isOther);
                    Assert.True(other.Call<bool>("Disconnect", other.ConnectionId));
                    page.Push("serverObjectRemoved", isOther);
                }
            }
        }

        [Fact]
        public void RunningJobsAreUpdatedLiveAfterAddEventHandler()
        {
            using (var page = new Page().Connect(17130))
            {
                // Asking twice, as a reloaded page does, must not double the pushes.
                page.Call("AddEventHandler", "btnRunningJobs", page.ServerId);
                page.Call("AddEventHandler", "btnRunningJobs", page.ServerId);
                page.Call("RunJob", page.ServerId, (string)page.Job("Hello world")["Id"], "");
                // isJob matches the Hello world row with GridType 2, the type a job row has in
                // view style 1 of GetRunningJobs.
                Func<JToken[], bool> isJob = a => (string)a[0] == page.ServerId && (string)a[2] == "btnRunningJobs" &&
                    (int?)a[1]["GridType"] == 2 && (string)a[1]["Name"] == "Hello world";
                page.Push("serverObjectAdded", isJob);
                page.Push("serverObjectRemoved", isJob);
                // The wait for the removal push plus 500 ms more lets any duplicate arrive.
                // Exactly one added push for the job then shows that the second AddEventHandler
                // registered no second handler.
                Thread.Sleep(500);
                Assert.Equal(1, page.Count("serverObjectAdded", isJob));
            }
        }

        [Fact]
        public void PopupIsAnsweredAndTheTaskEndsWithTheAnswer()
        {
            using (var page = new Page().Connect(17140))
            {
                var job = page.Job("Ask the operator");
                page.Call("RunJob", page.ServerId, (string)job["Id"], "");
                // popupRequest carries the server id and the message. The message object is sent
                // back unchanged with the answer.
                var message = page.Push("popupRequest", a => (string)a[0] == page.ServerId)[1];
                Assert.Equal("Continue with the nightly run?", (string)message["Text"]);
                // Answering with the OK button and one field lets the job go on. The Confirm
                // task's output is the button, then each field as Caption: Value on a line of its
                // own. The next task, Done, then runs and prints confirmed.
                page.Call("SendPopupTaskResponse", page.ServerId, "OK", message,
                          new[] { new { Id = "comment", Caption = "Comment", Value = "all fine" } });
                page.Push("jobUpdated", a => (string)a[1]["Id"] == (string)job["Id"] && (string)a[1]["Status"] == "Waiting");
                var confirm = page.TaskOf(job, "Confirm");
                Assert.Equal("Success", (string)confirm["Result"]);
                Assert.Equal("OK\nComment: all fine", page.Output(confirm, 0));
                Assert.Equal("confirmed\n", page.Output(page.TaskOf(job, "Done"), 0));
            }
        }

        [Fact]
        public void ViewerReadsJobsAndOutputButMayNotChangeThem()
        {
            // Both pages join the server on port 17150, one as admin and one as viewer. The admin
            // runs the task, and the viewer reads its output.
            using (var admin = new Page().Connect(17150))
            using (var viewer = new Page().Connect(17150, "viewer"))
            {
                var task = admin.TaskOf(admin.Job("Failing job"), "Echo and fail");
                admin.Call("RunTask", admin.ServerId, (string)task["JobId"], (string)task["TaskId"]);
                admin.Push("taskUpdated", a => (string)a[2]["TaskId"] == (string)task["TaskId"] && (string)a[2]["Result"] == "Failure");
                Assert.Equal("to standard output\n", viewer.Output(task, 0));

                var id = (string)viewer.Job("Failing job")["Id"];
                // For the viewer, DeactivateJob comes back as an exception from Call, and a fresh
                // read shows the job still active.
                Assert.ThrowsAny<Exception>(() => viewer.Call("DeactivateJob", viewer.ServerId, id));
                Assert.Equal("True", (string)viewer.Job("Failing job")["Active"]);
                // A server the session does not hold passes no permission check.
                var none = viewer.Call<JObject>("GetOutputValue", "no-such-server", (string)task["JobId"], (string)task["TaskId"], 0, false);
                Assert.Equal("", (string)none["Output"]);
            }
        }

        /// <summary>One browser page: the hub, every push it received, and one connected server.</summary>
        internal sealed class Page : IDisposable
        {
            /// <summary>
            /// These are the only push names the page subscribes to. A push not named here is never
            /// recorded, so Push would wait for it until its deadline.
            /// </summary>
            private static readonly string[] Pushes =
            {
                "serverConnected", "serverDisconnected", "serverStateChange", "connectionError", "jobUpdated", "jobRemoved",
                "taskUpdated", "taskRemoved", "jobStarted", "jobEnded", "taskStarted", "taskEnded", "jobNotification",
                "serverObjectAdded", "serverObjectRemoved", "popupRequest"
            };

            public readonly Browser Browser = new Browser();
            /// <summary>
            /// Holds every push received, in arrival order, with its arguments. It is also the
            /// monitor that the handlers pulse and that Push waits on.
            /// </summary>
            private readonly List<(string Name, JToken[] Args)> _pushes = new List<(string, JToken[])>();
            public string ConnectionId, ServerId;

            public Page()
            {
                Browser.Open(hub =>
                {
                    foreach (var name in Pushes)
                    {
                        // Each handler adds under the lock and pulses all waiters, so a Push
                        // waiting for any name wakes up and searches again.
                        hub.Subscribe(name).Received += args =>
                        {
                            lock (_pushes)
                            {
                                _pushes.Add((name, args.ToArray()));
                                Monitor.PulseAll(_pushes);
                            }
                        };
                    }
                });
            }

            /// <summary>
            /// Both Call forms block until the hub answers. An error raised by the hub is thrown
            /// here, which is what the viewer test relies on.
            /// </summary>
            public T Call<T>(string method, params object[] args) => Browser.Hub.Invoke<T>(method, args).Result;

            public void Call(string method, params object[] args) => Browser.Hub.Invoke(method, args).Wait();

            /// <summary>The first push of that name that matches, waited for up to 20 s.</summary>
            public JToken[] Push(string name, Func<JToken[], bool> match = null)
            {
                var deadline = DateTime.UtcNow.AddSeconds(20);
                lock (_pushes)
                {
                    while (true)
                    {
                        var found = _pushes.FirstOrDefault(p => p.Name == name && (match == null || match(p.Args)));
                        // When nothing matches, FirstOrDefault gives a default tuple whose Args is
                        // null, so a non-null Args marks a real match.
                        if (found.Args != null) return found.Args;
                        var left = deadline - DateTime.UtcNow;
                        // Once the 20 s deadline has passed, the assertion fails the test.
                        // Otherwise Monitor.Wait releases the lock until a handler pulses or the
                        // time left runs out, and the loop searches again.
                        Assert.True(left > TimeSpan.Zero, "No " + name + " push");
                        Monitor.Wait(_pushes, left);
                    }
                }
            }

            /// <summary>
            /// Counts without waiting, so callers sleep first to give late pushes time to arrive.
            /// </summary>
            public int Count(string name, Func<JToken[], bool> match = null)
            {
                lock (_pushes) return _pushes.Count(p => p.Name == name && (match == null || match(p.Args)));
            }

            /// <summary>
            /// An empty id adds a connection; an existing id updates that row, as the first test
            /// shows. The hub returns the whole connection list either way.
            /// </summary>
            public JArray AddConnection(string host, int port, string user, string id = "") =>
                Call<JArray>("AddUpdateConnection", id, host, user, user, port.ToString(), false, false, false, false);

            /// <summary>
            /// Single throws unless exactly one connection has that port, which holds because each
            /// test uses ports no other test uses.
            /// </summary>
            public static string IdOf(JArray connections, int port) =>
                (string)connections.Single(c => (int)c["Port"] == port)["ConnectionId"];

            /// <summary>Adds 127.0.0.1:port and connects; the server id comes with serverConnected.</summary>
            public Page Connect(int port, string user = "admin")
            {
                ConnectionId = IdOf(AddConnection("127.0.0.1", port, user), port);
                Call("Connect", ConnectionId, user, user);
                ServerId = (string)Push("serverConnected", a => (string)a[0]["Host"] == "127.0.0.1")[0]["UserServerId"];
                return this;
            }

            /// <summary>
            /// Job and TaskOf fetch the list again on every call, so they show the server's current
            /// state. Single throws if the name is missing or appears twice.
            /// </summary>
            public JObject Job(string name) =>
                (JObject)Call<JArray>("GetJobs", ServerId).Single(j => (string)j["JobName"] == name);

            public JObject TaskOf(JObject job, string name) =>
                (JObject)Call<JArray>("GetTasks", ServerId, (string)job["Id"]).Single(t => (string)t["TaskName"] == name);

            /// <summary>
            /// Type 0 reads standard output and type 1 standard error of the task's last run, as
            /// the output tests show.
            /// </summary>
            public string Output(JObject task, int type) => (string)Call<JObject>("GetOutputValue", ServerId,
                (string)task["JobId"], (string)task["TaskId"], type, false)["Output"];

            public void Dispose() => Browser.Dispose();
        }
    }
}

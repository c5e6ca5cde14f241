using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR.Client;
using Microsoft.AspNet.SignalR.Client.Transports;
using Xunit;

namespace VisualCronWebClient.Tests
{
    /// <summary>
    /// Starts the site once for all tests with the README's start command, on its own port, and
    /// stops it at the end.
    /// </summary>
    public sealed class SiteFixture : IDisposable
    {
        public static readonly int Port = int.Parse(Environment.GetEnvironmentVariable("TEST_PORT") ?? "8095");
        public static readonly Uri BaseUri = new Uri("http://127.0.0.1:" + Port + "/");
        private readonly Process _site;

        /// <summary>The repository's root: the folder of start.sh above the tests (or SITE_ROOT).</summary>
        public static string Root
        {
            get
            {
                var root = Environment.GetEnvironmentVariable("SITE_ROOT") ?? AppDomain.CurrentDomain.BaseDirectory;
                while (!File.Exists(Path.Combine(root, "start.sh"))) root = Path.GetDirectoryName(root);
                return root;
            }
        }

        public SiteFixture()
        {
            var start = new ProcessStartInfo("bash", "start.sh") { WorkingDirectory = Root, UseShellExecute = false };
            start.EnvironmentVariables["PORT"] = Port.ToString();
            _site = Process.Start(start);
            // The first request compiles the views and migrates the database: allow for it.
            var deadline = DateTime.UtcNow.AddMinutes(3);
            while (true)
            {
                try
                {
                    using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(60) })
                    {
                        if (client.GetAsync(BaseUri + "Home/Login").Result.IsSuccessStatusCode) return;
                    }
                }
                catch (Exception) { if (DateTime.UtcNow > deadline) throw; }
                Thread.Sleep(1000);
            }
        }

        public void Dispose()
        {
            // start.sh stops nginx and the Mono server on TERM.
            Process.Start("kill", "-TERM " + _site.Id).WaitForExit();
            _site.WaitForExit(20000);
        }
    }

    [CollectionDefinition("site")]
    public class SiteCollection : ICollectionFixture<SiteFixture> { }

    /// <summary>
    /// One browser: a cookie jar, the page's session id, and a hub connection started for it the
    /// way the page's script starts it.
    /// </summary>
    public sealed class Browser : IDisposable
    {
        public readonly CookieContainer Cookies = new CookieContainer();
        public readonly HttpClient Http;
        public HubConnection Connection;
        public IHubProxy Hub;
        public string SessionId;

        public Browser()
        {
            Http = new HttpClient(new HttpClientHandler { CookieContainer = Cookies, AllowAutoRedirect = false })
            {
                BaseAddress = SiteFixture.BaseUri, Timeout = TimeSpan.FromSeconds(60)
            };
        }

        public string Get(string path)
        {
            return Http.GetAsync(path).Result.Content.ReadAsStringAsync().Result;
        }

        /// <summary>
        /// Opens the Index page, then starts the hub for this page's session; subscribe registers
        /// push handlers before the connection starts.
        /// </summary>
        public Browser Open(Action<IHubProxy> subscribe = null)
        {
            Get("");
            SessionId = Cookies.GetCookies(SiteFixture.BaseUri)["ASP.NET_SessionId"].Value;
            Connection = new HubConnection(SiteFixture.BaseUri.ToString()) { CookieContainer = Cookies };
            Hub = Connection.CreateHubProxy("visualCron");
            if (subscribe != null) subscribe(Hub);
            Connection.Start(new LongPollingTransport()).Wait(60000);
            Assert.True(Hub.Invoke<bool>("Start", SessionId, 0).Result);
            return this;
        }

        public void Dispose()
        {
            if (Connection != null) Connection.Stop();
            Http.Dispose();
        }
    }
}

/*
 * Serves the web client's MVC endpoints: the main page and its partial views, JSON feeds for Kendo
 * grids and tree views, PNG icons for task, connection and condition types, and sign-in through
 * Facebook OAuth 2, OpenID, Google OAuth 2 and Windows Live. Nearly every action works through
 * PageHelper.VisualCronSession, the per-user state tied to the ASP.NET session. Actions read that
 * state's servers and connections, or mark it authenticated through SessionLogic. The Google and
 * Live flows send the ASP.NET session id, encrypted by EncryptionLogic, as a state value. Their
 * callbacks accept the login only if the decrypted value equals the current session id.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Web.Configuration;
using System.Web.Mvc;
using VisualCronAPI;
using VisualCronWebClient.Classes.Common;
using VisualCronWebClient.Classes.Facebook;
using VisualCronWebClient.Classes.Helpers;
using VisualCronWebClient.Classes.Logic;
using VisualCronWebClient.Classes.Objects;
using VisualCronWebClient.Models;
using DotNetOpenAuth.OAuth2;
using DotNetOpenAuth.Messaging;
using System.Net;
using Kendo.Mvc.UI;
using System.Web;
using DotNetOpenAuth.OpenId.RelyingParty;
using DotNetOpenAuth.OpenId;
using VisualCron;
using System.Drawing.Imaging;
using WindowsLive;


namespace VisualCronWebClient.Controllers
{


    public class HomeController : Controller
    {
        #region Login controllers

        /// <summary>
        /// Shared by every request and built once per application domain in the static constructor
        /// from the facebookAppID and facebookAppSecret app settings.
        /// </summary>
        private static readonly FacebookClient _Client;

        static HomeController()
        {
            _Client = new FacebookClient
            {
                ClientIdentifier = ConfigurationManager.AppSettings["facebookAppID"],
                ClientSecret = ConfigurationManager.AppSettings["facebookAppSecret"]
            };
        }

        /// <summary>
        /// Looks up the server from the first entry only, so all entries are expected to share one
        /// server id, and at least one entry must be present. For each entry it asks that server's
        /// log for the task's execution history and returns {exist, positionId}, so the client can
        /// match each answer to the row it came from. An unknown server gives an empty list. An
        /// entry whose guid does not parse, or whose lookup throws, is left out, so the result can
        /// be shorter than the input.
        /// </summary>
        [HttpPost]
        public JsonResult CheckTaskHistoryExist(JobsData[] jobsData)
        {
            var server = PageHelper.VisualCronSession.Servers.FirstOrDefault(s => s.UserServerId == jobsData[0].serverId);

            var ret = new List<dynamic>();

            if (server != null)
            {
                foreach (var jobData in jobsData)
                {
                    try
                    {
                        var exist = server.Log.GetTaskExecutionHistory(Guid.Parse(jobData.guid), 0).Count > 0;
                        ret.Add(new
                            {
                                exist,
                                positionId = jobData.position
                            });
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            return Json(ret);
        }

        /// <summary>
        /// Rebuilt on each request from the incoming host, lower-cased, and its port, always over
        /// http. For example, host Web01 on port 8080 gives web01:8080 with the /Home/LoginToGoogle
        /// path. LoginGoogleOpenId and the code exchange in LoginToGoogle both use this value,
        /// because OAuth 2 requires the redirect address in the token request to match the one in
        /// the authorization request.
        /// </summary>
        private Uri RedirectUri
        {
            get
            {
                if (Request.Url == null)
                    throw new System.ArgumentNullException("Request.Url", "Request.Url is not be null");

                return new Uri(string.Format("http://{0}:{1}/Home/LoginToGoogle", Request.Url.Host.ToLower(), Request.Url.Port));
            }
        }



        /// <summary>
        /// With no ASP.NET session the view is rendered without a model. Otherwise the action looks
        /// for the VisualCron session registered under this session id. If there is none, it
        /// abandons the ASP.NET session and redirects to the same URL so a new session is started.
        /// </summary>
        public ActionResult Index()
        {
            if (HttpContext.Session == null)
                return View();

            var model = new BaseModel
                {
                    Title = "VisualCron - Web Client",
                    Session = HttpContext.Session.SessionID
                };

            var visualCronSession = VisualCronLogic.VisualCronSessions.FirstOrDefault(x => x.AspNetSessionId == HttpContext.Session.SessionID);
            if (visualCronSession == null)
            {
                HttpContext.Session.Abandon();
                Response.Redirect(Request.RawUrl);
            }
            UpdateLoginInfo(model);
            return View(model);
        }

        /// <summary>
        /// The rendered icon is cached for 10 seconds per taskType on both server and client. The
        /// conversion to PNG bytes happens in GetImage, as it does for the two icon actions below.
        /// </summary>
        [OutputCache(Duration = 10, VaryByParam = "taskType", Location = System.Web.UI.OutputCacheLocation.ServerAndClient)]
        public ActionResult GetTaskIcon(TaskClass.TaskT taskType)
        {
            return GetImage(() => TaskClass.GetTaskImage(taskType));
        }

        [OutputCache(Duration = 10, VaryByParam = "type", Location = System.Web.UI.OutputCacheLocation.ServerAndClient)]
        public ActionResult GetConnectionTypeIcon(ConnectionClass.ProtocolT type)
        {
            return GetImage(() => ConnectionClass.GetProtocolTypeImage(type));
        }

        [OutputCache(Duration = 10, VaryByParam = "type", Location = System.Web.UI.OutputCacheLocation.ServerAndClient)]
        public ActionResult GetConditionTypeIcon(ConditionClass.ConditionT type)
        {
            return GetImage(() => ConditionClass.GetConditionImage(type));
        }

        /// <summary>
        /// GetConnectionsList fills each connection's PortStr before the list reaches the view.
        /// </summary>
        public PartialViewResult Connections()
        {
            var connections = GetConnectionsList();
            var model = new BaseModel
                {
                    ConnectionsList = connections
                };
            return PartialView("Partial/ConnectionsPartial", model);
        }


        /// <summary>
        /// Passes the clicked server's name and id through GetTreeServersModel, which adds that
        /// connection's computer name, version, user and port.
        /// </summary>
        public PartialViewResult TreeServersPartial(string server, string serverId)
        {
            var model = GetTreeServersModel(server, serverId);
            return PartialView("Partial/TreeServersPartial", model);
        }

        public PartialViewResult ContextMenuLoader()
        {
            return PartialView("Partial/ContextMenuLoader");
        }

        public PartialViewResult GetOutput()
        {
            return PartialView("Partial/OutputPartial");
        }

        public PartialViewResult JobLogHistory()
        {
            return PartialView("Partial/JobHistoryPartial");
        }

        /// <summary>
        /// Maps the objectType string sent by the client to the partial view for that kind of
        /// server object and passes the server id on. An unrecognised string throws
        /// InvalidOperationException instead of returning a view.
        /// </summary>
        public PartialViewResult GetWindowObject(string serverId, string objectType)
        {
            switch (objectType)
            {
                case "btnCertificates":
                    return PartialView("Partial/SObjectCertificatePartial", new BaseModel { ServerId = serverId });
                case "btnConditions":
                    return PartialView("Partial/SObjectConditionsPartial", new BaseModel { ServerId = serverId });
                case "btnConnections":
                    return PartialView("Partial/SObjectConnectionsPartial", new BaseModel { ServerId = serverId });
                case "btnCredentials":
                    return PartialView("Partial/SObjectCredentialsPartial", new BaseModel { ServerId = serverId });
                case "btnNetDrives":
                    return PartialView("Partial/SObjectNetDrivesPartial", new BaseModel { ServerId = serverId });
                case "btnNotification":
                    return PartialView("Partial/SObjectNotificationPartial", new BaseModel { ServerId = serverId });
                case "btnPgpKeyRings":
                    return PartialView("Partial/SObjectPgpKeyRingsPartial", new BaseModel { ServerId = serverId });
                case "btnVariables":
                    return PartialView("Partial/SObjectVariablesPartial", new BaseModel { ServerId = serverId });
                case "btnClientConnections":
                    return PartialView("Partial/ClientConnectionsPartial", new BaseModel { ServerId = serverId });
                case "btnRunningJobs":
                    return PartialView("Partial/RunningJobs", new BaseModel { ServerId = serverId });
                case "btnClientSettings":
                    return PartialView("Partial/ClientSettingsPartial", new BaseModel { ServerId = serverId });
                default:
                    throw new InvalidOperationException("GetWindowObject");
            }
        }

        public PartialViewResult PopupTask()
        {
            return PartialView("Partial/PopupTaskPartial");
        }


        /// <summary>
        /// Each grid endpoint hands the Kendo paging, sorting and filtering request to a
        /// GridDataSource getter wrapped in ReadData. Json without JsonRequestBehavior.AllowGet
        /// refuses GET requests, so these grid reads must arrive as POST.
        /// </summary>
        public JsonResult JobsRead([DataSourceRequest] DataSourceRequest request, string serverId)
        {
            var result = GridDataSource.ReadData(() => GridDataSource.GetJobsData(request, serverId, Url));
            return Json(result);
        }

        public JsonResult TasksRead([DataSourceRequest] DataSourceRequest request, string serverId, string jobId)
        {
            var result =  GridDataSource.ReadData(() => GridDataSource.GetTasksData(request, serverId, jobId, Url));
            return Json(result);

        }

        public JsonResult ServerObjectsReader([DataSourceRequest] DataSourceRequest request, string serverId, ServerObjectType type, string other = "")
        {
            var result = GridDataSource.ReadData(() => GridDataSource.GetServerObjectsData(request, type, serverId, other));
            return Json(result);
        }

        /// <summary>
        /// Unlike the grid readers, this one passes AllowGet, so a tree view can load it with a
        /// plain GET and no DataSourceRequest.
        /// </summary>
        public JsonResult ServerObjectsTreeView(string serverId, ServerObjectType type)
        {
            var result = GridDataSource.ReadData(() => GridDataSource.GetServerObjectsData(serverId, type));
            return Json(result, JsonRequestBehavior.AllowGet);
        }

        public JsonResult ClientConnectionsReader([DataSourceRequest] DataSourceRequest request, string serverId)
        {
            var result = GridDataSource.ReadData(() => GridDataSource.GetClientConnectionsData(request, serverId));
            return Json(result);
        }

        public JsonResult RunningJobsReader([DataSourceRequest] DataSourceRequest request, string serverId, RunningJobsViewStyle type, string other = "")
        {
            var result = GridDataSource.ReadData(() => GridDataSource.GetRunningJobsData(request, serverId, type, other));
            return Json(result);
        }

        public ActionResult Login()
        {
            return View("Login");
        }

        /// <summary>
        /// Clears the VisualCron session's authentication but keeps the ASP.NET session. It then
        /// renders Index directly, without a redirect, after UpdateLoginInfo has refreshed the
        /// sign-in fields.
        /// </summary>
        public ActionResult Logout()
        {
            if (HttpContext.Session == null)
                return View("Index");

            var session = HttpContext.Session.SessionID;
            var model = new BaseModel
            {
                Title = "VisualCron - Web Client",
                Session = session
            };

            SessionLogic.SessionAuthenticationRemove(PageHelper.VisualCronSession);
            UpdateLoginInfo(model);

            return View("Index", model);
        }



        /// <summary>
        /// One action serves both legs of the OAuth 2 flow. ProcessUserAuthorization returns null
        /// when the request carries no authorization response, and in that case the user is sent to
        /// authorize with Facebook. On the return trip it returns the grant holding the access
        /// token.
        /// </summary>
        public ActionResult Facebook()
        {
            var grantingClient = _Client.ProcessUserAuthorization();

            if (grantingClient == null)
            {
                _Client.RequestUserAuthorization();
            }
            else
            {
                // Asks the Graph API for the current user, with the token escaped into the query.
                // It then marks the VisualCron session authenticated with the returned id and
                // name.
                var request = WebRequest.Create(new Uri("https://graph.facebook.com/me?access_token=" + Uri.EscapeDataString(grantingClient.AccessToken)));
                using (var response = request.GetResponse())
                {
                    using (var responseStream = response.GetResponseStream())
                    {
                        var graph = FacebookGraph.Deserialize(responseStream); 
                        SessionLogic.SessionAuthenticatedOpenAuth(PageHelper.VisualCronSession, graph.Id.ToString(), graph.Name);

                        
                        return RedirectToAction("Index");
                    }
                }
            }
            // Reached only when no grant was processed; the Login view is shown as not authorized.
            return View("Login", new BaseModel { IsAuthorization = false });
        }

        /// <summary>
        /// Return endpoint for the OpenID request built in LogOn. GetResponse reads the provider's
        /// assertion from the current request. Authenticated marks the session as signed in, while
        /// Canceled and Failed go back to Login. A null response or any other status falls through
        /// to Index, and any exception shows Login as not authorized.
        /// </summary>
        public ActionResult Loged()
        {
            try
            {
                var openId = new OpenIdRelyingParty();
                var response = openId.GetResponse();
                if (response != null)
                {
                    switch (response.Status)
                    {
                        case AuthenticationStatus.Authenticated:
                            SessionLogic.SessionAuthenticatedOpenId(PageHelper.VisualCronSession, response);
                            break;
                        case AuthenticationStatus.Canceled:
                            return View("Login", new BaseModel { IsAuthorization = false });
                        case AuthenticationStatus.Failed:
                            return View("Login", new BaseModel { IsAuthorization = false });
                    }
                }
            }
            catch
            {
                return View("Login", new BaseModel { IsAuthorization = false });
            }
            return RedirectToAction("Index");
        }

        /// <summary>
        /// Encrypts the ASP.NET session id with the google key and sends it as the OAuth 2 state,
        /// so LoginToGoogle can tie the callback to this session. The URL asks for an authorization
        /// code with the openid and email scopes, returned to RedirectUri.
        /// </summary>
        public ActionResult LoginGoogleOpenId()
        {
            var state = EncryptionLogic.Encrypt(PageHelper.VisualCronSession.AspNetSessionId, "google");
            var reUrl =
                string.Format("https://accounts.google.com/o/oauth2/auth?{0}&{1}&{2}&{3}&{4}",
                              "client_id=" + WebConfigurationManager.AppSettings["google_client_id"],
                              "response_type=code",
                              "scope=openid%20email",
                              "redirect_uri=" + RedirectUri,
                              "state=" + Uri.EscapeDataString(state));

            return Redirect(reUrl);
        }

        /// <summary>
        /// Rejects the callback unless the decrypted state equals the current session id. Otherwise
        /// UserProfileLogic exchanges the code for the user's profile, passing the same
        /// RedirectUri, and then stores that profile.
        /// </summary>
        public ActionResult LoginToGoogle(string state, string code, string authuser, string prompt, string session_state)
        {
            var verifiedState = EncryptionLogic.Decrypt(state, "google");
            if (verifiedState != PageHelper.VisualCronSession.AspNetSessionId)
                return View("Login", new BaseModel { IsAuthorization = false });

            dynamic profile = UserProfileLogic.GetGoogleLoginInfo(code, RedirectUri);

            UserProfileLogic.SaveGoogleUserInfo(profile);
            
            return RedirectToAction("Index");
        }

        /// <summary>
        /// Starts an OpenID sign-in for the identifier the user entered. An invalid identifier, or
        /// any failure while the request is being built, shows Login as not authorized.
        /// </summary>
        public ActionResult LogOn(string loginIdentifier)
        {
            if (!Identifier.IsValid(loginIdentifier))
            {
                return View("Login", new BaseModel { IsAuthorization = false });
            }

            try
            {
                var openId = new OpenIdRelyingParty();
                var url = new Uri("http://" + Request.Url.Host.ToLower() + ":" + Request.Url.Port);
                // The realm is the site root over http, and the return address is /home/loged,
                // which is handled by Loged. Email and full name are required through Simple
                // Registration, and birth date is not requested.
                var request = openId.CreateRequest(Identifier.Parse(loginIdentifier), url, new Uri(url + "/home/loged"));
                request.AddExtension(new DotNetOpenAuth.OpenId.Extensions.SimpleRegistration.ClaimsRequest
                                         {
                                             BirthDate = DotNetOpenAuth.OpenId.Extensions.SimpleRegistration.DemandLevel.NoRequest,
                                             Email = DotNetOpenAuth.OpenId.Extensions.SimpleRegistration.DemandLevel.Require,
                                             FullName = DotNetOpenAuth.OpenId.Extensions.SimpleRegistration.DemandLevel.Require
                                         });

                return request.RedirectingResponse.AsActionResult();
            }
            catch
            {
                return View("Login", new BaseModel { IsAuthorization = false });
            }

        }



        /// <summary>
        /// Encrypts the session id with the live key and sends it as appctx. The POST
        /// WindowsLiveIdLogIn reads that value back and checks it before accepting the token.
        /// </summary>
        public ActionResult LoginLiveOpenId()
        {
            var state = EncryptionLogic.Encrypt(PageHelper.VisualCronSession.AspNetSessionId, "live");
            var reUrl =
                string.Format("https://login.live.com/wlogin.srf?appid={0}&alg=wsignin1.0&appctx={1}&lc=1049&mkt=en-US",
                              WebConfigurationManager.AppSettings["wll_appid"],
                              Uri.EscapeDataString(state));

            return Redirect(reUrl);
        }

        /// <summary>
        /// The GET variant ignores its arguments and sends the user back to Login, passing the
        /// model's properties as route values.
        /// </summary>
        [HttpGet]
        public ActionResult WindowsLiveIdLogIn(string action, string ct)
        {
            var model = new BaseModel
            {
                IsAuthorization = false
            };
            return RedirectToAction("Login", model);
        }

        /// <summary>
        /// First checks the decrypted appctx against the current session id and shows Login if they
        /// differ. If a token was posted, WindowsLiveLogin decodes it, and a non-empty user id
        /// marks the session authenticated, with the id also used as the display name. Every
        /// request that passes the check ends at Index.
        /// </summary>
        [HttpPost]
        public ActionResult WindowsLiveIdLogIn(string stoken, string appctx, string action)
        {
            var verifiedState = EncryptionLogic.Decrypt(appctx, "google");
            if (verifiedState != PageHelper.VisualCronSession.AspNetSessionId)
                return View("Login", new BaseModel { IsAuthorization = false });

            if (!string.IsNullOrEmpty(stoken))
            {
                var wll = new WindowsLiveLogin(true);
                var user = wll.ProcessToken(stoken);

                if (!string.IsNullOrEmpty(user.Id))
                {
                    SessionLogic.SessionAuthenticatedOpenAuth(PageHelper.VisualCronSession, user.Id, user.Id);
                }
            }

            return RedirectToAction("Index");
        }

        /// <summary>
        /// A non-null profile counts as signed in, and its FriendlyOpenId becomes the name shown on
        /// the page. This reads PageHelper's session, so it can only run while a request is being
        /// handled.
        /// </summary>
        private static void UpdateLoginInfo(BaseModel model)
        {
            if (PageHelper.VisualCronSession.Profile != null)
            {
                model.UserName = PageHelper.VisualCronSession.Profile.FriendlyOpenId;
                model.IsAuthorization = true;
            }
            else
            {
                model.IsAuthorization = false;
            }
        }

        #endregion



        /// <summary>
        /// Sets PortStr on each connection of the session: IPC for a local server, otherwise its
        /// port as text. For example, a remote server on port 16444 shows "16444".
        /// </summary>
        private static IEnumerable<VCConnection> GetConnectionsList()
        {
            var connections = PageHelper.VisualCronSession.Connections;

            foreach (var connection in connections)
            {
                connection.PortStr = connection.IsLocalServer ? "IPC" : connection.Port.ToString();
            }

            return connections;
        }

        /// <summary>
        /// Copies details from every connection whose UserServerId matches. With several matches
        /// the last one wins, and with none the detail fields stay null.
        /// </summary>
        private static BaseModel GetTreeServersModel(string server, string serverId)
        {
            var model = new BaseModel
            {
                ServerName = server,
                ServerId = serverId
            };

            var selectedConnection = PageHelper.VisualCronSession.Connections.Where(c => c.UserServerId == serverId);

            foreach (var connection in selectedConnection)
            {
                model.ComputerName = connection.ComputerName;
                model.ServerVersion = connection.Version;
                model.ServerUserName = connection.Username;
                model.ServerPort = connection.IsLocalServer ? "IPC" : connection.Port.ToString();
            }

            return model;
        }



        /// <summary>
        /// Runs the supplied getter, encodes the image as PNG into a memory stream and returns it
        /// as an image/png file. ToArray copies the bytes out before the stream is disposed.
        /// </summary>
        private FileContentResult GetImage(Func<System.Drawing.Image> action)
        {
            var image = action();
            using (var ms = new MemoryStream())
            {
                image.Save(ms, ImageFormat.Png);
                return File(ms.ToArray(), "image/png");
            }
        }
    }
}

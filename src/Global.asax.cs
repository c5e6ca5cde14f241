/*
 * Starts the ASP.NET application: it registers areas, the global HandleError filter, SignalR hubs,
 * and the Web API and MVC routes, then migrates the database to the latest version. The start and
 * end of each session are passed to SessionLogic by session id.
 */
using System;
using System.Data.Entity;
using System.Data.SqlClient;
using System.IO;
using System.Web.Http;
using System.Web.Mvc;
using System.Web.Routing;
using VisualCronWebClient.Classes.Logic;
using VisualCronWebClient.Data;
using VisualCronWebClient.Data.Migration;

namespace VisualCronWebClient
{
    public class MvcApplication : System.Web.HttpApplication
    {
        public static void RegisterGlobalFilters(GlobalFilterCollection filters)
        {
            filters.Add(new HandleErrorAttribute());
        }

        public static void RegisterRoutes(RouteCollection routes)
        {
            routes.IgnoreRoute("{resource}.axd/{*pathInfo}");

            routes.MapHttpRoute(
                name: "DefaultApi",
                routeTemplate: "api/{controller}/{id}",
                defaults: new { id = RouteParameter.Optional }
            );

            routes.MapRoute(
                "Default", // Route name
                "{controller}/{action}/{id}", // URL with parameters
                new { controller = "Home", action = "Index", id = UrlParameter.Optional } // Parameter defaults
            );

        }

        /// <summary>
        /// Startup runs in two guarded blocks, so a failure in area, filter or hub registration
        /// does not stop routes from being registered. Each failure overwrites its own log file,
        /// whose location comes from Server.MapPath, with the message, the exception and the stack
        /// trace.
        /// </summary>
        protected void Application_Start()
        {
            try
            {
                AreaRegistration.RegisterAllAreas();

                RegisterGlobalFilters(GlobalFilters.Filters);

                RouteTable.Routes.MapHubs();
            }
            catch (Exception e)
            {
                const string logFileName = "error.log";
                File.WriteAllText(Server.MapPath(logFileName), string.Format("{0}: {1}, {2}", e.Message, e, e.StackTrace));
            }

            try
            {
                RegisterRoutes(RouteTable.Routes);
            }
            catch (Exception e)
            {
                const string logFileName = "error-route.log";
                File.WriteAllText(Server.MapPath(logFileName), string.Format("{0}: {1}, {2}", e.Message, e, e.StackTrace));
            }

            // Brings the VCEntities database up to the latest migration at startup and sets the
            // same initializer for contexts created later. A SqlException here does not stop the
            // application from starting.
            var initializer = new MigrateDatabaseToLatestVersion<VCEntities, Data.Migration.DbConfiguration>();
            using (var db = new VCEntities())
            {
                Database.SetInitializer(initializer);
                try
                {
                    initializer.InitializeDatabase(db);
                }
                catch (SqlException)
                {
                    
                }
            }

            
        }

        protected void Application_Error(object sender, EventArgs e)
        {
            var exc = Server.GetLastError();
            Server.ClearError();
            throw exc;
        }

        /// <summary>
        /// Registers the new ASP.NET session id with SessionLogic. Index later looks up the
        /// VisualCron session by this same id.
        /// </summary>
        protected void Session_Start(object sender, EventArgs e)
        {
            SessionLogic.SessionStarted(System.Web.HttpContext.Current.Session.SessionID);
        }

        protected void Session_End(object sender, EventArgs e)
        {
            SessionLogic.SessionFinished(Session.SessionID);
        }
    }
}

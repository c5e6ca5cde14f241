using System;
using System.Globalization;
using System.Web;
using VisualCronWebClient.Classes.Logic;
using VisualCronWebClient.Classes.Objects;

namespace VisualCronWebClient.Classes.Helpers
{
    public static class PageHelper
    {
        const string SessionKey = "VisualCronSession";

        /// <summary>
        /// The session object of the current ASP.NET session, kept as a session entry. When the
        /// entry is missing it is looked up in the session list by the session id. Null outside a
        /// request with session state.
        /// </summary>
        public static VisualCronSession VisualCronSession
        {
            get
            {
                var context = HttpContext.Current;
                var aspSession = context == null ? null : context.Session;
                if (aspSession == null)
                {
                    return null;
                }
                var session = aspSession[SessionKey] as VisualCronSession;
                if (session == null)
                {
                    session = VisualCronLogic.VisualCronSessions.Find(s => s.AspNetSessionId == aspSession.SessionID);
                    if (session != null)
                    {
                        aspSession[SessionKey] = session;
                    }
                }
                return session;
            }
            set { HttpContext.Current.Session[SessionKey] = value; }
        }

        /// <summary>
        /// The culture of the request's first (most preferred) language.
        /// </summary>
        public static CultureInfo CurrentUserDateTimeFormat()
        {
            var context = HttpContext.Current;
            var languages = context == null ? null : context.Request.UserLanguages;
            return CurrentUserDateTimeFormat(languages != null && languages.Length > 0 ? languages[0] : null);
        }

        /// <summary>
        /// The culture named by a browser language such as "de-DE" or "en;q=0.8"; the web host's
        /// own culture when the name is missing or unknown. Background threads pass the culture
        /// that the hub kept, since they have no request.
        /// </summary>
        public static CultureInfo CurrentUserDateTimeFormat(string clientCulture)
        {
            if (!string.IsNullOrWhiteSpace(clientCulture))
            {
                try
                {
                    return CultureInfo.GetCultureInfo(clientCulture.Split(';')[0].Trim());
                }
                catch (ArgumentException)
                {
                }
            }
            return CultureInfo.CurrentCulture;
        }
    }
}

/*
 * Links web sessions to user profiles and their saved connections. Starting a session registers it
 * and stores it for the page helper, and finishing removes it. Every authentication overload
 * funnels into LinkProfile, which finds or creates a profile and then merges its stored
 * connections into the live session list. SessionSave copies the live list back onto the profile
 * before saving.
 */
using System;
using System.Linq;

using VisualCronWebClient.Classes.Helpers;
using VisualCronWebClient.Classes.Objects;

namespace VisualCronWebClient.Classes.Logic
{
    public static class SessionLogic
    {
        public static void SessionStarted(string sessionId)
        {
            // Session timeout is measured in minutes, so this is one minute.
            System.Web.HttpContext.Current.Session.Timeout = 1;
            VisualCronSession visualCronSession = VisualCronLogic.AddSession(sessionId);
            PageHelper.VisualCronSession = visualCronSession;
        }

        public static void SessionFinished(string sessionId)
        {
            VisualCronLogic.RemoveSession(sessionId);
        }

        public static void SessionAuthenticatedOpenAuth(VisualCronSession session, string id, string displayName = null)
        {
          // A null display name falls back to the unique id.
          LinkProfile(session, id, displayName ?? id);
        }

        public static void SessionAuthenticatedOpenId(VisualCronSession session, DotNetOpenAuth.OpenId.RelyingParty.IAuthenticationResponse args)
        {
          LinkProfile(session, args.ClaimedIdentifier, args.FriendlyIdentifierForDisplay);
        }

        public static void SessionAuthenticatedOpenId(VisualCronSession session, dynamic args)
        {
          // Members are bound at runtime, so args lacking user_id or email throws.
          LinkProfile(session, args.user_id.ToString(), args.email.ToString());
        }

        public static void SessionSave(VisualCronSession session)
        {
            if (session.Profile == null) return;
            // Clearing first makes the stored list mirror the session list exactly rather than
            // accumulate.
            session.Profile.Connections.Clear();
            session.Profile.Connections.AddRange(session.Connections);
            UserProfileLogic.Save(session.Profile);
        }

        public static void SessionAuthenticationRemove(VisualCronSession session)
        {
            session.Profile = null;
            // Connections are closed before the list is nulled so the close call can still reach
            // them.
            VisualCronLogic.CloseConnections(session);
            session.Connections = null;
        }

        public static void ProfileConnectionsToSession(VisualCronSession session)
        {
            // Requires a non-null Profile; session.Connections must also be non-null.
            if (session.Profile.Connections != null)
            {
                foreach (var connection in session.Profile.Connections)
                {
                    if (!session.Connections.Exists(con => con.Equals(connection)))
                    {
                        session.Connections.Add(new VCConnection(connection));
                    }
                }
                // Iterates a snapshot because the loop removes from the list it walks.
                foreach (var connection in session.Connections.ToList())
                {
                    // Connected entries stay even when absent from the profile; only disconnected,
                    // unlisted ones are dropped.
                    if (!connection.Connected)
                    {
                        if (!session.Profile.Connections.Exists(con => con.Equals(connection)))
                        {
                            session.Connections.Remove(connection);
                        }
                    }
                }
            }
        }

        private static void LinkProfile(VisualCronSession session, string uniqueId, string userFriendlyId)
        {
          VCUserProfile user = UserProfileLogic.FindByIdOrCreate(uniqueId, userFriendlyId);
          session.Profile = user;
          ProfileConnectionsToSession(session);
        }
    }
}

/*
 * Maintains the session's list of server connections: creating or updating, removing, recording
 * server details once a server reports in, and tracking connected state. When the session has a
 * profile, add/update and remove changes are first applied to the profile through UserProfileLogic
 * and then copied back into the session with SessionLogic, so the profile's list wins. Add/update,
 * remove and state changes all end by calling session.ConnectionStateChanged. Lookups match on the
 * string form of ConnectionId, except state changes, which match on the UserServerId that
 * ServerConnectionAdded stores.
 */
using System;
using System.Collections.Generic;
using VisualCronWebClient.Classes.Common;
using VisualCronWebClient.Classes.Objects;

namespace VisualCronWebClient.Classes.Logic
{
	public static class ConnectionLogic
	{
		public static void AddUpdateConnection(VisualCronSession session, string connectionId, string host, string userName, string password, string port, bool isLocalServer, bool useCompression, bool useAD, bool promptPassword)
		{
			if (session==null) throw new ArgumentNullException("session");

			// try to locate existing connection
			VCConnection c = null;
			int p;
			// A null, empty or non-numeric port falls back to the default, so "abc" becomes
			// VC_CONNECTION_DEFAULT_PORT.
			if (!int.TryParse(port, out p)) p = Constants.VC_CONNECTION_DEFAULT_PORT;
			// A null or empty id skips the lookup, so c stays null and a new connection is created
			// below.
			if (!string.IsNullOrEmpty(connectionId)) c = session.Connections.Find(c2=>c2.ConnectionId.ToString()==connectionId);

			// if not existing, create new
			if (c!=null)
			{
				// update existing
				c.Host=host;
				c.Username=userName;
				c.Password=password;
				c.Port=p;
				c.IsLocalServer=isLocalServer;
				c.UseCompression=useCompression;
				c.UseAD=useAD;
				c.PromptPassword=promptPassword;
			}
			else
			{
				c=new VCConnection(host, userName, password, p, isLocalServer, useCompression, useAD, promptPassword);
				session.Connections.Add(c);
			}

			// update profile connections
			if (session.Profile!=null)
			{
				// The profile is updated first and then pushed back into the session, which may
				// replace the list entries just edited or added.
				UserProfileLogic.AddUpdateConnection(session.Profile, c);
				UserProfileLogic.UpdateProfileConnections(session.Profile);
				SessionLogic.ProfileConnectionsToSession(session);
			}

			// fire connection state changed
			session.ConnectionStateChanged();
		}

		/// <summary>
		/// Returns without change when the id is unknown or fewer than two connections exist; the
		/// session list drops the match only while it is not connected.
		/// </summary>
		public static void RemoveConnection(VisualCronSession session, string connectionId)
		{
			if (session==null) throw new ArgumentNullException("session");

			// locate connection
			VCConnection c = session.Connections.Find(c2=>c2.ConnectionId.ToString()==connectionId);

			// cannot remove this connection if it's the only one
			if (c==null || session.Connections.Count<2) return;

			// remove connection
			session.Connections.RemoveAll(c2=>c2.ConnectionId.ToString()==connectionId && !c2.Connected);

			// update profile connections
			if (session.Profile!=null)
			{
				UserProfileLogic.RemoveConnection(session.Profile, c);
				UserProfileLogic.UpdateProfileConnections(session.Profile);
				SessionLogic.ProfileConnectionsToSession(session);
			}

			// fire connection state changed
			session.ConnectionStateChanged();
		}

		/// <summary>
		/// Stores the server's identity on the matching connection and fires no state change; an
		/// unknown id is ignored.
		/// </summary>
		public static void ServerConnectionAdded(VisualCronSession session, string connectionId, string userServerId, string computerName, string version)
		{
			if (session==null) throw new ArgumentNullException("session");

			// locate connection host
			VCConnection c = session.Connections.Find(c2=>c2.ConnectionId.ToString()==connectionId);

			// update connection properties
			if (c!=null)
			{
				c.ComputerName=computerName;
				c.Version=version;
				c.UserServerId=userServerId;
			}
		}

		public static void ServerConnectionStateChanged(VisualCronSession session, string userServerId, bool connected)
		{
			if (session==null) throw new ArgumentNullException("session");

			// Matches on UserServerId rather than ConnectionId, so a connection is only found
			// after ServerConnectionAdded has set that id.
			VCConnection c = session.Connections.Find(c2=>c2.UserServerId==userServerId);
			if (c!=null) c.Connected=connected;

			// fire connection state changed
			session.ConnectionStateChanged();
		}

		public static VCConnection GetConnection(VisualCronSession session, string connectionId)
		{
			if (session==null) throw new ArgumentNullException("session");
			return session.Connections.Find(c2=>c2.ConnectionId.ToString()==connectionId);
		}

		/// <summary>
		/// Builds a new list on every read, holding one localhost connection flagged as the local
		/// server with no credentials.
		/// </summary>
		public static IEnumerable<VCConnection> NewConnectionsList
		{
			get
			{
				return new List<VCConnection>()
				{
					new VCConnection("localhost", null, null, null, true, false, false, false)
				};
			}
		}
	}
}

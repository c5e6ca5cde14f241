/*
 * Stores each user's profile and server connection list in the database through VCEntities, and
 * handles the Google sign-in token exchange. Every write first calls SaveProfile, which finds or
 * creates the profile row keyed by the open id and yields its numeric Id. Connection rows hang off
 * that Id. Host and Password are encrypted with the user's open id on the way in
 * (InsertConnection) and decrypted with the same value on the way out (LoadConnections). Each
 * helper opens and disposes its own VCEntities context, so nothing shares a context or transaction
 * across calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using VisualCronWebClient.Classes.Helpers;
using VisualCronWebClient.Classes.Objects;
using VisualCronWebClient.Data;
using VisualCronWebClient.Data.Entity;
using VisualCronWebClient.Models;
using System.Web.Configuration;

namespace VisualCronWebClient.Classes.Logic
{
    public static class UserProfileLogic
    {
        /// <summary>
        /// Does nothing for a null profile. Otherwise it makes sure the profile row exists, then
        /// deletes the stored row only when the connection has an Id, since a connection that was
        /// never inserted has no row. profile.Connections in memory is not touched.
        /// </summary>
        public static void RemoveConnection(VCUserProfile profile, ConnectionProfileDTO connection)
        {
            if (profile == null)
                return;

            int id = SaveProfile(profile);

            if (connection.Id != null)
                DeleteSingleConnection(id, (int)connection.Id);
        }

        /// <summary>
        /// An update is a delete followed by an insert, so the stored Id changes. For example, a
        /// connection with Id 5 has row 5 removed, and a new row, say 9, is added; InsertConnection
        /// then writes 9 back into connection.Id. A connection with no Id is simply inserted.
        /// </summary>
        public static void AddUpdateConnection(VCUserProfile profile, ConnectionProfileDTO connection)
        {
            if (profile == null)
                return;

            int id = SaveProfile(profile);

            if (connection.Id != null)
                DeleteSingleConnection(id, (int)connection.Id);

            InsertConnection(profile, connection);            
        }

        /// <summary>
        /// Updates the connections associated with the current profile
        /// </summary>
        public static void UpdateProfileConnections(VCUserProfile profile)
        {
            // Replaces the in-memory list with freshly decrypted rows from the database, using
            // profile.Id as the key.
            profile.Connections = LoadConnections(profile);
        }

        /// <summary>
        /// Links missing connections to the profile
        /// </summary>
        public static void LinkConnectionsToProfile(VCUserProfile profile, IEnumerable<ConnectionProfileDTO> connections)
        {
            // Changes only the in-memory list; nothing is written until Save is called. Each
            // incoming connection is added unless one already in the list is Equal to it.
            if (profile.Connections == null || connections == null)
                return;

            foreach (ConnectionProfileDTO connection in connections)
            {
                if (!profile.Connections.Exists(con => con.Equals(connection)))
                    profile.Connections.Add(new VCConnection(connection));
            }
        }

        /// <summary>
        /// Save the current user profile
        /// </summary>
        public static void Save(VCUserProfile profile)
        {
            // Rewrites the whole connection set: all stored rows for the profile are deleted, then
            // each in-memory connection is inserted again with a new Id. Each insert replaces the
            // object's Host and Password with their encrypted form and sets its Id.
            int id = SaveProfile(profile);
            DeleteConnectionsById(id);          

            foreach (var connection in profile.Connections)
                InsertConnection(profile, connection);
        }

        /// <summary>
        /// Finds a user profile by openid
        /// </summary>
        /// <param name="userOpenId">OpenId</param>
        public static VCUserProfile FindById(string userOpenId)
        {
            using (var context = new VCEntities())
            {
                var query = context.UserProfile.Where(up => up.UserOpenId == userOpenId);

                // Count() and First() each run a query. No matching row returns null from the end
                // of the method.
                if (query.Count() > 0)
                {
                    VCUserProfile profile = UnpackUserProfile(query.First());
                    // The profile must be unpacked first, because LoadConnections filters by
                    // profile.Id and decrypts with profile.UserOpenId.
                    profile.Connections = LoadConnections(profile);

                    return profile;
                }
            }

            return null;
        }

        /// <summary>
        /// Never returns null. An existing profile gets the new FriendlyOpenId only in memory; that
        /// value is not saved here.
        /// </summary>
        public static VCUserProfile FindByIdOrCreate(string userOpenId, string friendlyUserId)
        {
            VCUserProfile profile = FindById(userOpenId);

            if (profile == null)
            {
                profile = new VCUserProfile()
                {
                    UserOpenId = userOpenId,
                    FriendlyOpenId = friendlyUserId,
                    Connections = new List<ConnectionProfileDTO>()
                };

                // The new row's Id is written back into profile.Id. Connections starts empty.
                SaveProfile(profile);
            }
            else
                profile.FriendlyOpenId = friendlyUserId;

            return profile;
        }

        public static dynamic GetGoogleLoginInfo(string code, Uri redirectUri)
        {
            // Builds the form body for exchanging an OAuth authorization code for tokens. The
            // client id and secret come from the app settings keys "google_client_id" and
            // "google_client_secret", and the grant type is fixed to authorization_code.
            string parameters = string.Format(
                "code={0}&client_id={1}&client_secret={2}&redirect_uri={3}&grant_type={4}",
                code,
                WebConfigurationManager.AppSettings["google_client_id"],
                WebConfigurationManager.AppSettings["google_client_secret"],
                redirectUri,
                "authorization_code"
                );

            Uri url = new Uri("https://www.googleapis.com/oauth2/v3/token");

            // The dynamic result is whatever GeneralHelper.PostRequest yields. SaveGoogleUserInfo
            // expects it to carry an id_token member.
            return GeneralHelper.PostRequest(url, parameters);
        }

        public static void SaveGoogleUserInfo(dynamic json)
        {
            // Checks the id_token from the token response against Google's tokeninfo endpoint.
            // json must expose id_token, or the dynamic member access throws at run time.
            Uri userInfoUri = new Uri(string.Format("https://www.googleapis.com/oauth2/v1/tokeninfo?id_token={0}", json.id_token));
            dynamic userInfo = GeneralHelper.GetRequest(userInfoUri);

            // Store the authenticated session variable, used to identify who is using web client
            SessionLogic.SessionAuthenticatedOpenId(PageHelper.VisualCronSession, userInfo);
        }

        #region Client Settings
        public static void SaveClientSettings(VCUserProfile profile, ClientSettingsModel settings)
        {
            using (var context = new VCEntities())
            {
                // Matches by UserOpenId, not by Id, so the profile object only needs its open id
                // set.
                var dbProfile = context.UserProfile.FirstOrDefault(p => p.UserOpenId == profile.UserOpenId);

                // When no profile row exists, nothing is changed and the SaveChanges call below
                // has nothing to write.
                if (dbProfile != null)
                {
                    // The settings record is created on first save and updated in place after
                    // that.
                    if (dbProfile.ClientSettings == null)
                        dbProfile.ClientSettings = new ClientSettings { ShowJobStart = settings.ShowJobStart, ShowJobEnd = settings.ShowJobEnd };
                    else
                    {
                        dbProfile.ClientSettings.ShowJobStart = settings.ShowJobStart;
                        dbProfile.ClientSettings.ShowJobEnd = settings.ShowJobEnd;
                    }
                }

                context.SaveChanges();
            }
        }

        /// <summary>
        /// Returns null when either the profile row or its settings record is missing, so callers
        /// must supply their own defaults.
        /// </summary>
        public static ClientSettingsModel GetClientSettings(VCUserProfile profile)
        {
            using (var context = new VCEntities())
            {
                var dbProfile = context.UserProfile.FirstOrDefault(p => p.UserOpenId == profile.UserOpenId);

                if (dbProfile != null && dbProfile.ClientSettings != null)
                    return new ClientSettingsModel { ShowJobStart = dbProfile.ClientSettings.ShowJobStart, ShowJobEnd = dbProfile.ClientSettings.ShowJobEnd };
            }

            return null;
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Retrieves a profile based on openid
        /// </summary>
        /// <param name="userOpenId">OpenId</param>
        /// <returns>VCUserProfile</returns>
        private static VCUserProfile GetProfileWithoutConnectionsById(string userOpenId)
        {
            using (var context = new VCEntities())
            {
                var query = context.UserProfile.Where(up => up.UserOpenId == userOpenId);

                if (query.Count() > 0)
                {
                    return UnpackUserProfile(query.First());
                }
            }

            return null;
        }

        /// <summary>
        /// Converts a data entity into a business DTO
        /// </summary>
        /// <param name="up">Data entity</param>
        /// <returns>Business object</returns>
        private static VCUserProfile UnpackUserProfile(UserProfile up)
        {
            // Only UserOpenId and Id are copied; FriendlyOpenId and Connections stay unset.
            return new VCUserProfile
            {
                UserOpenId = up.UserOpenId,
                Id = up.Id
            };
        }

        private static ConnectionProfileDTO UnpackConnection(ConnectionProfile conn)
        {
            return new ConnectionProfileDTO
            {
                Host = conn.Host,
                IsLocalServer = conn.IsLocalConnection,
                Password = conn.Password,
                Port = conn.Port,
                UseCompression = conn.UseCompression,
                Username = conn.Username,
                Id = conn.Id,
                PromptPassword = conn.PromptPassword,
                UseAD = conn.UseAD
            };
        }

        /// <summary>
        /// Loads all connections for given user profile
        /// </summary>
        /// <returns>List of connections</returns>
        private static List<ConnectionProfileDTO> LoadConnections(VCUserProfile profile)
        {
            List<ConnectionProfileDTO> connections = new List<ConnectionProfileDTO>();

            using (var context = new VCEntities())
            {

                var query = context.ConnectionProfile.Where(conn => conn.UserProfileId == profile.Id);
                // UnpackConnection is a method group, so Select binds to the in-memory LINQ
                // overload. Rows are read and mapped while the context is still open, and the
                // mapping must finish inside this using block.
                connections.AddRange(query.Select(UnpackConnection));
            }

            // Rows come back with Host and Password still encrypted; Decrypt turns them into the
            // readable form.
            return Decrypt(profile, connections);
        }

        private static void DeleteConnectionsById(int profileId)
        {
            using (VCEntities context = new VCEntities())
            {
                // ToList finishes reading before any Remove call, so the set is not changed while
                // it is still being enumerated. One SaveChanges then deletes all the rows
                // together.
                foreach (var connProfile in context.ConnectionProfile.Where(cp => cp.UserProfileId == profileId).ToList())
                    context.ConnectionProfile.Remove(connProfile);
                context.SaveChanges();
            }
        }

        private static void DeleteSingleConnection(int profileId, int id)
        {
            using (VCEntities context = new VCEntities())
            {
                // Matching on both profileId and Id means an Id that belongs to another profile
                // finds no row.
                var connProfile = context.ConnectionProfile.FirstOrDefault(cp => cp.UserProfileId == profileId && cp.Id == id);
                // FirstOrDefault yields null when no row matches this profile and Id (another
                // session of the user already replaced it); then there is nothing to delete. The
                // lookup on both keys keeps one user from deleting another user's connection.
                if (connProfile == null) return;
                context.ConnectionProfile.Remove(connProfile);
                context.SaveChanges();
            }
        }

        /// <summary>
        /// Inserts a new connection
        /// </summary>
        /// <param name="profile">Users profile</param>
        /// <param name="connection">Connection being saved</param>
        private static void InsertConnection(VCUserProfile profile, ConnectionProfileDTO connection)
        {
            // This encrypts the caller's object in place, before the row is built, so the stored
            // Host and Password are the encrypted values.
            EncryptConnection(connection, profile.UserOpenId);

            using (var context = new VCEntities())
            {
                var conn = new ConnectionProfile()
                {
                    Host = connection.Host,
                    IsLocalConnection = connection.IsLocalServer,
                    Password = connection.Password,
                    Port = connection.Port,
                    UseCompression = connection.UseCompression,
                    Username = connection.Username,
                    UserProfileId = profile.Id,
                    UseAD = connection.UseAD,
                    PromptPassword = connection.PromptPassword
                };

                context.ConnectionProfile.Add(conn);
                context.SaveChanges();

                // SaveChanges fills conn.Id with the generated key, and copying it back lets later
                // RemoveConnection or AddUpdateConnection calls find this row.
                connection.Id = conn.Id;
            }
        }

        /// <summary>
        /// Encrypts host and password for a given connection
        /// </summary>
        /// <param name="conn">Connection to be encrypted</param>
        /// <param name="iv">Initializetion vector (openid) for encryption</param>
        private static void EncryptConnection(ConnectionProfileDTO conn, string iv)
        {
            // The open id passed here must be the same one Decrypt uses, or stored values will not
            // decrypt back correctly.
            conn.Host = EncryptionLogic.Encrypt(conn.Host, iv);
            conn.Password = EncryptionLogic.Encrypt(conn.Password, iv);
        }

        /// <summary>
        /// Decrypts the connections belonging to the profile
        /// </summary>
        /// <returns>List of decrypted connections</returns>
        private static List<ConnectionProfileDTO> Decrypt(VCUserProfile profile, IEnumerable<ConnectionProfileDTO> connections)
        {
            List<ConnectionProfileDTO> decryptedConnections = new List<ConnectionProfileDTO>();

            ConnectionProfileDTO connection;
            foreach (ConnectionProfileDTO conn in connections)
            {
                // The decrypted values go onto the object returned by GetCopy, which is the one
                // added to the result.
                connection = conn.GetCopy();

                connection.Host = EncryptionLogic.Decrypt(conn.Host, profile.UserOpenId);
                connection.Password = EncryptionLogic.Decrypt(conn.Password, profile.UserOpenId);

                decryptedConnections.Add(connection);
            }

            return decryptedConnections;
        }

        /// <summary>
        /// Looks the profile up by UserOpenId and inserts a row when none exists, writing the new
        /// key into profile.Id. For an existing row, it returns the stored Id without assigning it
        /// to profile.
        /// </summary>
        private static int SaveProfile(VCUserProfile profile)
        {
            VCUserProfile p = GetProfileWithoutConnectionsById(profile.UserOpenId);

            if (p == null)
            {
                using (var context = new VCEntities())
                {
                    UserProfile up = new UserProfile() { UserOpenId = profile.UserOpenId };
                    context.UserProfile.Add(up);
                    context.SaveChanges();

                    profile.Id = up.Id;
                    return profile.Id;
                }
            }

            return p.Id;
        }
        #endregion
    }
}

// Stands in for Windows Live's web sign-in library (WindowsLiveLogin). The real token is signed and
// encrypted by Microsoft's service; this stand-in reads a plain, form-encoded token instead:
// "uid=<user id>&ts=<unix time in seconds>".
using System;
using System.Linq;

namespace WindowsLive
{
    public class WindowsLiveLogin
    {
        /// <param name="loadAppSettings">Kept for the callers; there are no keys to load here.</param>
        public WindowsLiveLogin(bool loadAppSettings)
        {
        }

        /// <summary>
        /// Reads the user from a token; the user's Id is null when the token lacks a uid or a
        /// numeric ts.
        /// </summary>
        public User ProcessToken(string token)
        {
            var fields = (token ?? "").Split('&')
                .Select(p => p.Split(new[] { '=' }, 2))
                .Where(p => p.Length == 2)
                .ToLookup(p => Uri.UnescapeDataString(p[0]), p => Uri.UnescapeDataString(p[1].Replace('+', ' ')));
            var uid = fields["uid"].FirstOrDefault();
            long ts;
            return new User { Id = !string.IsNullOrEmpty(uid) && long.TryParse(fields["ts"].FirstOrDefault(), out ts) ? uid : null };
        }

        /// <summary>The signed-in Windows Live user.</summary>
        public class User
        {
            public string Id { get; internal set; }
        }
    }
}

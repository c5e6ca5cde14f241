/*
 * Builds a credential row from the user text, the two impersonation flags and a domain parsed from
 * the short description.
 */
using System;
using VisualCron;
using VisualCronAPI;

namespace VisualCronWebClient.Models.ServerObjectModels
{
    public class CredentialsModel
    {
        public CredentialsModel(NetworkCredentialClass c)
        {
            if (c == null)
            {
                throw new ArgumentNullException("c");
            }

            UserDomain = Credentials.GetUserName(c).ToString();
            Local = c.ImpersonationOptions.LocalLogin;
            LoadProfile = c.ImpersonationOptions.LoadProfile;
            // Domain is the second '@'-separated part, e.g. "user@corp" gives "corp". Without an
            // '@', Domain stays null, and any text after a second '@' is dropped.
            string[] values = Credentials.GetShortDescription(c).Split('@');
            if (values.Length > 1)
            {
                Domain = values[1];
            }
        }

        public string UserDomain { get; private set; }

        public bool Local { get; private set; }

        public bool LoadProfile { get; private set; }

        public string Domain { get; private set; }
    }
}

/*
 * Turns a certificate into a display row. The identifying strings are copied as they are, and each
 * of the five boolean properties becomes the text "Yes" or "No".
 */
using System;
using VisualCron;

namespace VisualCronWebClient.Models.ServerObjectModels
{
    public class CertificatesModel
    {
        public CertificatesModel(CertificateClass cert)
        {
            if (cert == null)
            {
                throw new ArgumentNullException("cert");
            }

            Id = cert.Id;
            VCName = cert.VCName;
            // CommonName is taken from cert.Name, while VCName is copied separately.
            CommonName = cert.Name;
            Email = cert.Email;
            IssuerName = cert.IssuerName;
            // Flags are stored as "Yes"/"No" strings, so consumers compare text rather than
            // booleans.
            SelfSigned = cert.SelfSigned ? "Yes" : "No";
            PrivateKey = cert.PrivateKeyExists ? "Yes" : "No";
            CanEncrypt = cert.CanEncrypt ? "Yes" : "No";
            CanSign = cert.CanSign ? "Yes" : "No";
            KeyValid = cert.IsKeyValid ? "Yes" : "No";
        }

        public string Id { get; private set; }

        public string VCName { get; private set; }

        public string CommonName { get; private set; }

        public string Email { get; private set; }

        public string IssuerName { get; private set; }

        public string SelfSigned { get; private set; }

        public string PrivateKey { get; private set; }

        public string CanEncrypt { get; private set; }

        public string CanSign { get; private set; }

        public string KeyValid { get; private set; }
    }
}

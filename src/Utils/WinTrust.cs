/*
 * Reads the Authenticode signer certificate embedded in a file and returns its subject, issuer,
 * thumbprint, UTC validity window and chain check as an anonymous object, or a not-signed result
 * carrying the exception message.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace CyvaNex.Utils
{
    static class WinTrust
    {
        /// <summary>
        /// The Authenticode signer certificate of the file, or the error that shows it is not
        /// signed.
        /// </summary>
        internal static object GetSignatureDetails(string path)
        {
            try
            {
                // CreateFromSignedFile throws for a file without an embedded signature, so
                // unsigned files end in the catch; the X509Certificate2 wrapper supplies
                // NotBefore, NotAfter and Verify.
                var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
                return new
                {
                    Signed = true,
                    cert.Subject,
                    cert.Issuer,
                    cert.Thumbprint,
                    NotBefore = cert.NotBefore.ToUniversalTime().ToString("u"),
                    NotAfter = cert.NotAfter.ToUniversalTime().ToString("u"),
                    Valid = cert.Verify()
                };
            }
            catch (Exception ex)
            {
                return new { Signed = false, Error = ex.Message };
            }
        }
    }
}

/*
 * Removes matching root certificates from the machine store and then the user store, one store at
 * a time. Each store is opened for writing, every certificate whose subject contains the pattern
 * is collected and removed, and the store is closed even when a step throws.
 */
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace Shared
{
    public static class CertUtils
    {
        /// <summary>
        /// This is matched as a substring of the whole subject string, ignoring case, so a match in
        /// any subject field counts.
        /// </summary>
        private const string SOLLENIX_CERT_SUBJECT_PATTERN = "Sollenix";

        /// <summary>
        /// Removes every certificate whose subject names Sollenix from the Root store of the local
        /// machine and of the current user. Errors go to the caller.
        /// </summary>
        public static void RemoveRootCertificate()
        {
            foreach (var storeLocation in new[] { StoreLocation.LocalMachine, StoreLocation.CurrentUser })
            {
                var store = new X509Store(StoreName.Root, storeLocation);
                try
                {
                    Logger.WriteLogRecord("Looking for Sollenix certificates in store: {0}", storeLocation);
                    store.Open(OpenFlags.ReadWrite);

                    // ToList collects all matches before the first Remove call, so the loop below
                    // never enumerates a collection that is changing under it.
                    var certificates = store.Certificates.Cast<X509Certificate2>()
                                            .Where(x => x.Subject.IndexOf(SOLLENIX_CERT_SUBJECT_PATTERN, StringComparison.InvariantCultureIgnoreCase) > -1)
                                            .ToList();
                    foreach (var certificate in certificates)
                    {
                        Logger.WriteLogRecord("Removing certificate: {0}", certificate.Subject);
                        store.Remove(certificate);
                    }
                }
                finally
                {
                    // Close runs for each location even if Open or Remove throws. The exception
                    // still ends the outer loop, so a failure on LocalMachine leaves CurrentUser
                    // untouched.
                    store.Close();
                }
            }
        }
    }
}

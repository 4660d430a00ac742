/*
 * Opens a certificate store through PsiCertificateManager, logging in when a password is given,
 * and prints each listed certificate's subject, thumbprint and whether it came with a private key.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using Dorvafen.ScriptExchangeAdapter.PKIStore;

namespace Dorvafen.ScriptExchangeAdapter.PKIStore.Example
{
    // Usage: [store file, or "" for the default store] [store password]
    public static class Program
    {
        public static void Main(String[] args)
        {
            // Missing arguments are passed as null, leaving the choice of store and login to the
            // manager.
            String storeFile = args.Length > 0 ? args[0] : null;
            String storePassword = args.Length > 1 ? args[1] : null;

            using (PsiCertificateManager manager = new PsiCertificateManager(storeFile, storePassword))
            {
                Console.WriteLine("Logged in: " + manager.IsAuthenticated);
                foreach (X509Certificate2 certificate in manager.ListPsiCertificates())
                {
                    Console.WriteLine(certificate.Subject + "  " + certificate.Thumbprint + "  private key: " + certificate.HasPrivateKey);
                }
            }
        }
    }
}

/*
 * xUnit tests check PsiCertificateManager against a PEM store of three certificates copied beside
 * the test binaries. Login succeeds only with the right password. Certificates list without login,
 * but private keys appear only after it. The tests also cover lookup by thumbprint, subject and
 * attribute filters, logout on Dispose, and an empty list for a missing file. Each test builds its
 * own manager, but OpensDefaultStore sets a native environment variable that stays set for the
 * rest of the process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace Dorvafen.ScriptExchangeAdapter.PKIStore.Tests
{
    public class PsiCertificateManagerTests
    {
        const String Password = "secret";
        /// <summary>
        /// Holds Example CA, Alice and Bob in that order; after login only Alice's entry carries a
        /// private key.
        /// </summary>
        static readonly String SampleStore = Path.Combine(AppContext.BaseDirectory, "sample-store.pem");

        // Environment.SetEnvironmentVariable does not reach the native getenv on Linux
        [DllImport("libc")]
        static extern Int32 setenv(String name, String value, Int32 overwrite);

        [Fact]
        public void OpensStoreFileAndLogsInOnlyWithItsPassword()
        {
            using (PsiCertificateManager manager = new PsiCertificateManager(SampleStore, Password))
            {
                Assert.True(manager.IsAuthenticated);
            }
            using (PsiCertificateManager manager = new PsiCertificateManager(SampleStore, "wrong"))
            {
                Assert.False(manager.IsAuthenticated);
            }
            using (PsiCertificateManager manager = new PsiCertificateManager(SampleStore, null))
            {
                Assert.False(manager.IsAuthenticated);
                // Without a password the store still opens and lists all three certificates; only
                // authentication is refused.
                Assert.Equal(3, manager.ListPsiCertificates().Length);
            }
        }

        [Fact]
        public void OpensDefaultStore()
        {
            // With a null store file the manager is expected to open the store named by this
            // variable.
            setenv("PSI_DEFAULT_STORE", SampleStore, 1);
            using (PsiCertificateManager manager = new PsiCertificateManager(null, Password))
            {
                Assert.True(manager.IsAuthenticated);
                Assert.Equal(3, manager.ListPsiCertificates().Length);
            }
        }

        [Fact]
        public void ListsAllWithPrivateKeyOnlyWhenLoggedIn()
        {
            using (PsiCertificateManager manager = new PsiCertificateManager(SampleStore, Password))
            {
                X509Certificate2[] certificates = manager.ListPsiCertificates();
                Assert.Equal(new[] { "CN=Example CA, O=Example", "CN=Alice, O=Example", "CN=Bob, O=Example" }, certificates.Select(c => c.Subject));
                // Order follows the store file.
                Assert.Equal(new[] { false, true, false }, certificates.Select(c => c.HasPrivateKey));
            }
            using (PsiCertificateManager manager = new PsiCertificateManager(SampleStore, null))
            {
                Assert.DoesNotContain(manager.ListPsiCertificates(), c => c.HasPrivateKey);
            }
        }

        [Fact]
        public void FindsByThumbprint()
        {
            using (PsiCertificateManager manager = new PsiCertificateManager(SampleStore, null))
            {
                String thumbprint = manager.FindPsiCertificateBySubject("Bob").Thumbprint;
                // Splits the 40 hex characters into 20 two-character pairs joined by colons, such
                // as AB:CD:…, so the lookup must ignore separators as well as case.
                String colonForm = String.Join(":", Enumerable.Range(0, 20).Select(i => thumbprint.Substring(2 * i, 2)));

                Assert.Equal("CN=Bob, O=Example", manager.FindPsiCertificateByThumbprint(thumbprint.ToLower()).Subject);
                Assert.Equal("CN=Bob, O=Example", manager.FindPsiCertificateByThumbprint(colonForm).Subject);
                // Forty zeros match no certificate, giving null rather than an exception.
                Assert.Null(manager.FindPsiCertificateByThumbprint(new String('0', 40)));
            }
        }

        [Fact]
        public void FindsBySubject()
        {
            using (PsiCertificateManager manager = new PsiCertificateManager(SampleStore, Password))
            {
                Assert.True(manager.FindPsiCertificateBySubject("Alice").HasPrivateKey);
                // Subject lookup accepts a bare common name or a CN= fragment; an unmatched name
                // gives null.
                Assert.Equal("CN=Alice, O=Example", manager.FindPsiCertificateBySubject("CN=Alice").Subject);
                Assert.Null(manager.FindPsiCertificateBySubject("Carol"));
            }
        }

        [Fact]
        public void FindsByAttributeFilter()
        {
            using (PsiCertificateManager manager = new PsiCertificateManager(SampleStore, null))
            {
                // Written without the space that Subject shows, this issuer still matches all
                // three, the CA included.
                Dictionary<String, String> byIssuer = new Dictionary<String, String> { { CertificateAttribute.Issuer, "CN=Example CA,O=Example" } };
                Assert.Equal(new[] { "CN=Example CA, O=Example", "CN=Alice, O=Example", "CN=Bob, O=Example" }, manager.FindPsiCertificate(byIssuer).Select(c => c.Subject));

                // Entries combine with AND: Alice shares the issuer but fails the CN=Bob subject,
                // leaving exactly one match.
                Dictionary<String, String> bySubjectAndIssuer = new Dictionary<String, String> { { CertificateAttribute.Subject, "CN=Bob" }, { CertificateAttribute.Issuer, "O=Example" } };
                Assert.Equal("CN=Bob, O=Example", Assert.Single(manager.FindPsiCertificate(bySubjectAndIssuer)).Subject);

                // An unrecognized key yields an empty result rather than an exception.
                Assert.Empty(manager.FindPsiCertificate(new Dictionary<String, String> { { "Serial", "1" } }));
            }
        }

        [Fact]
        public void DisposeLogsOut()
        {
            PsiCertificateManager manager = new PsiCertificateManager(SampleStore, Password);
            manager.Dispose();
            // After Dispose the manager is logged out but can still list, now without private
            // keys.
            Assert.False(manager.IsAuthenticated);
            Assert.DoesNotContain(manager.ListPsiCertificates(), c => c.HasPrivateKey);
        }

        [Fact]
        public void MissingStoreFileGivesEmptyList()
        {
            // A nonexistent path neither throws nor authenticates, and listing returns an empty
            // array.
            using (PsiCertificateManager manager = new PsiCertificateManager(Path.Combine(AppContext.BaseDirectory, "missing.pem"), Password))
            {
                Assert.False(manager.IsAuthenticated);
                Assert.Empty(manager.ListPsiCertificates());
            }
        }
    }
}

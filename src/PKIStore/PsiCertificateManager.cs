/*
 * Wraps a native certificate store reached through PsiCore so that certificates can be looked up
 * and returned as X509Certificate2 objects. The constructor creates a session, opens either the
 * default store or a named store file, and connects with a password only when one is given. The
 * thumbprint, subject and list methods each build a name-to-value filter and hand it to
 * FindPsiCertificate, which turns the filters into a native attribute list, runs the search and
 * exports each hit. Native handles live in PsiObject wrappers, and most native calls overwrite the
 * shared result field, which releases the handle it held before.
 */
using System;
using System.Collections.Generic;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Linq;

namespace Dorvafen.ScriptExchangeAdapter.PKIStore
{
    public class PsiCertificateManager : IDisposable
    {
        /// <summary>
        /// session and store hold handles extracted from results and are kept for the object's
        /// lifetime. result is a scratch slot that each native call overwrites, and because its
        /// setter releases the prior handle, anything needed from a result must be pulled out
        /// before the next assignment.
        /// </summary>
        PsiObject session, store, result;

        /// <summary>
        /// True only when PsiIsConnected reports exactly 1 for the store. FindPsiCertificate checks
        /// it for each certificate to choose between a PKCS#12 export and a plain certificate
        /// export.
        /// </summary>
        public Boolean IsAuthenticated
        {
            get
            {
                if (PsiCore.PsiIsConnected(store.Value) == 1)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// An empty or null storeFile selects the default store. An empty or null storePassword
        /// skips PsiConnect, so lookups take the plain-export path unless PsiIsConnected still
        /// returns 1.
        /// </summary>
        public PsiCertificateManager(String storeFile, String storePassword)
        {
            this.session = new PsiObject();
            this.store = new PsiObject();
            this.result = new PsiObject();

            // A session is to keep track of every task done in the CSP
            this.result.Value = PsiCore.PsiCreateSession();
            // The session is read from the creation result here, before the next assignment to
            // result releases that result handle.
            this.session.Value = PsiCore.PsiGetSession(this.result.Value);

            // Open default store or given store file
            if (String.IsNullOrEmpty(storeFile))
            {
                this.result.Value = PsiCore.PsiOpenDefaultStore(this.session.Value);
            }
            else
            {
                this.result.Value = PsiCore.PsiOpenStore(this.session.Value, storeFile);
            }

            // Get the store object for future use
            this.store.Value = PsiCore.PsiGetStore(this.result.Value);

            // Connect if a password is given
            if (!String.IsNullOrEmpty(storePassword))
            {
                // Success of the connect is not checked here; FindPsiCertificate asks
                // IsAuthenticated instead.
                this.result.Value = PsiCore.PsiConnect(this.store.Value, storePassword);
            }
        }

        /// <summary>
        /// Returns the first certificate whose SHA-1 fingerprint attribute matches, or null when
        /// none does. A null argument throws from ToUpper before any native call.
        /// </summary>
        public X509Certificate2 FindPsiCertificateByThumbprint(String certificateThumbprint)
        {
            certificateThumbprint = certificateThumbprint.ToUpper();

            // Only a 40-character value is reformatted. Any other length, such as a value that
            // already contains colons, is searched as given after upper-casing.
            if (certificateThumbprint.Length == 40)
            {
                StringBuilder th = new StringBuilder();
                int i = 0;
                // The literal is split only to run the loop once per colon-separated group, twenty
                // times, matching the twenty two-character pairs of a 40-character thumbprint; its
                // values are never read. For example a1b2c3… becomes A1:B2:C3… with 19 colons.
                foreach (String number in "35:B9:49:8C:D6:03:9D:B3:37:BB:4D:09:E7:6B:34:7A:6B:1F:56:91".Split(':'))
                {
                    th.Append(certificateThumbprint.Substring(i, 2));
                    i += 2;

                    // After the last pair i equals 40, so no trailing colon is appended.
                    if (i != certificateThumbprint.Length)
                    {
                        th.Append(":");
                    }
                }
                certificateThumbprint = th.ToString();
            }

            Dictionary<String, String> filterParameters = new Dictionary<string, string>();
            filterParameters.Add(CertificateAttribute.SHA1Fingerprint, certificateThumbprint);
            return FindPsiCertificate(filterParameters).FirstOrDefault();
        }

        /// <summary>
        /// Adds the CN= prefix when it is missing, so server01 becomes CN=server01. The check is
        /// case-sensitive, so cn=server01 becomes CN=cn=server01. Returns the first match or null.
        /// </summary>
        public X509Certificate2 FindPsiCertificateBySubject(String subject)
        {
            if (!subject.StartsWith("CN="))
            {
                subject = "CN=" + subject;
            }
            Dictionary<String, String> filterParameters = new Dictionary<string, string>();
            filterParameters.Add(CertificateAttribute.Subject, subject);
            return FindPsiCertificate(filterParameters).FirstOrDefault();
        }

        /// <summary>
        /// An empty filter dictionary yields an empty attribute list, so the search carries no
        /// selector.
        /// </summary>
        public X509Certificate2[] ListPsiCertificates()
        {
            Dictionary<String, String> filterParameters = new Dictionary<string, string>();
            return FindPsiCertificate(filterParameters);
        }

        /// <summary>
        /// Each dictionary entry becomes one native attribute named by its key, normally a
        /// CertificateAttribute constant, with the entry's value. After a failed search the
        /// returned array is empty; otherwise it holds one X509Certificate2 per certificate the
        /// iterator yields, in iterator order.
        /// </summary>
        public X509Certificate2[] FindPsiCertificate(Dictionary<String, String> filterParameters)
        {
            Int32 size;
            List<X509Certificate2> plainCertificates = new List<X509Certificate2>();
            PsiObject certificates = new PsiObject();
            PsiObject iCertificates = new PsiObject();
            PsiObject attributelist = new PsiObject();
            attributelist.Value = PsiCore.PsiNewList();

            // Add all filters as attributes to the attribute list
            foreach (KeyValuePair<String, String> parameter in filterParameters)
            {
                PsiObject certificateAttribute = new PsiObject();
                certificateAttribute.Value = PsiCore.PsiNewAttribute(parameter.Key, parameter.Value);
                PsiCore.PsiAdd(attributelist.Value, certificateAttribute.Value);
            }

            // IsCallSuccessful reads this same handle, so nothing may reassign result between
            // these two lines.
            this.result.Value = PsiCore.PsiFindCertificates(this.store.Value, attributelist.Value);
            if (this.result.IsCallSuccessful())
            {
                certificates.Value = PsiCore.PsiGetCertificates(this.result.Value); // Get certificates object

                iCertificates.Value = PsiCore.PsiGetIterator(certificates.Value); // Get iterator to iterate through certificates

                while (PsiCore.PsiHasNext(iCertificates.Value) == 1)
                {
                    PsiObject certificate = new PsiObject();
                    certificate.Value = PsiCore.PsiNext(iCertificates.Value); // Get next certificate

                    // When connected, the certificate is exported as PKCS#12 under the literal
                    // password and reloaded with that same literal. The two strings must stay
                    // identical, or the X509Certificate2 constructor throws
                    // CryptographicException.
                    if (this.IsAuthenticated)
                    {
                        this.result.Value = PsiCore.PsiExportP12(this.store.Value, certificate.Value, "password");

                        // Get certificate length
                        size = PsiCore.PsiGetValueLength(this.result.Value);

                        // Get certificate to the bytes array
                        byte[] buffer = new byte[size];
                        // The buffer is sized from PsiGetValueLength of the same result, so the
                        // array can hold every byte PsiGetValue writes.
                        PsiCore.PsiGetValue(this.result.Value, buffer, size);

                        plainCertificates.Add(new X509Certificate2(buffer, "password"));
                    }
                    else
                    {
                        // On the unconnected path the exported bytes are loaded without a
                        // password, as an encoded certificate.
                        this.result.Value = PsiCore.PsiExportCertificate(this.store.Value, certificate.Value);

                        // Get certificate length
                        size = PsiCore.PsiGetValueLength(this.result.Value);

                        // Get certificate to the bytes array
                        byte[] buffer = new byte[size];
                        PsiCore.PsiGetValue(this.result.Value, buffer, size);

                        plainCertificates.Add(new X509Certificate2(buffer));
                    }
                }
            }
            else
            {
                // On failure the message length, text and code are read from the failing result.
                // The method then falls through and returns an empty array rather than throwing.
                size = PsiCore.PsiGetMessageTextLength(this.result.Value);
                StringBuilder message = new StringBuilder(size);
                Int32 len = PsiCore.PsiGetMessageText(this.result.Value, message, size);
                Int32 error = PsiCore.PsiGetMessageCode(this.result.Value);
            }

            return plainCertificates.ToArray();
        }

        /// <summary>
        /// Stores the disconnect result in result, which releases the previous result handle. The
        /// session and store wrappers are left to their finalizers.
        /// </summary>
        public void Dispose()
        {
            if (this.store != null)
            {
                this.result.Value = PsiCore.PsiDisconnect(this.store.Value);
            }
        }

        #region PsiObject
        /// <summary>
        /// Owns one native handle. Setting Value, calling Dispose and finalization each pass a
        /// non-zero handle to PsiRelease and then zero the field. Assigning Value releases the old
        /// handle first, even when the new value equals the old one.
        /// </summary>
        private class PsiObject : IDisposable
        {
            IntPtr _value;

            public IntPtr Value
            {
                get
                { return _value; }
                set
                {
                    this.Dispose(false);
                    _value = value;
                }
            }
            public void Dispose()
            {
                this.Dispose(true);
                GC.SuppressFinalize(this);
            }
            /// <summary>
            /// The disposing flag is ignored, so both paths perform the same release.
            /// </summary>
            protected void Dispose(bool disposing)
            {
                if (_value != IntPtr.Zero)
                {
                    PsiCore.PsiRelease(_value);
                    _value = IntPtr.Zero;
                }
            }

            ~PsiObject()
            {
                this.Dispose(false);
            }

            /// <summary>
            /// Determine if the call was successful or not.
            /// </summary>
            /// <returns>return true if call was successful otherwise false.</returns>
            public Boolean IsCallSuccessful()
            {
                // Any value other than 0 or 1 throws ApplicationException instead of returning.
                Int32 result = PsiCore.PsiIsCallSuccessful(this.Value);
                if (result == 0)
                {
                    return false;
                }
                else if (result == 1)
                {
                    return true;
                }
                else
                {
                    throw new ApplicationException("Call could not be verified");
                }
            }
        }
        #endregion PsiObject
    }

    #region CertificateAttribute
    /// <summary>
    /// These names are passed unchanged to PsiNewAttribute as attribute names when they appear as
    /// keys in FindPsiCertificate's filter dictionary.
    /// </summary>
    public struct CertificateAttribute
    {
        public const String SHA1Fingerprint = "SHA-1 Fingerprint";
        public const String Subject = "Subject";
        public const String Issuer = "Issuer";
    }
    #endregion CertificateAttribute
}

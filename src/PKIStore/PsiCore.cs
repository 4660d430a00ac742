/*
 * Declares the native entry points of PsiCore.dll as static extern methods for platform invoke,
 * grouped by region into session, store, result, provider, list, search, attribute, certificate,
 * helper, cryptographic, MIME and token calls. Most calls return an IntPtr handle, which
 * PsiCertificateManager wraps in PsiObject so that it is eventually passed to PsiRelease. Callers
 * chain these calls: one call returns a result handle, a PsiGet* call extracts the object inside
 * it, and lengths read first size the buffers used for value and message reads.
 */
using System;
using System.Runtime.InteropServices;

namespace Dorvafen.ScriptExchangeAdapter.PKIStore
{
    /// <summary>
    /// Each declaration uses the DllImport defaults. The entry point is the method's own name,
    /// strings are marshaled as ANSI null-terminated char pointers, and the platform default
    /// calling convention applies. PsiCore.dll is loaded on the first call, so a missing library or
    /// export surfaces as DllNotFoundException or EntryPointNotFoundException only then.
    /// </summary>
    public class PsiCore
    {
        #region API

        #region Session
        /// <summary>
        /// PsiCertificateManager calls this first and passes the returned result to PsiGetSession
        /// to obtain the session it uses when opening stores.
        /// </summary>
        [DllImport("PsiCore.dll")]
        public static extern IntPtr PsiCreateSession();
        /// <summary>
        /// The only release entry declared here. PsiObject calls it for a non-zero handle on
        /// reassignment, Dispose or finalization.
        /// </summary>
        [DllImport("PsiCore.dll")]
        public static extern void PsiRelease(IntPtr obj);
        #endregion

        #region Store
        /// <summary>
        /// PsiCertificateManager calls this when no store file name is given and PsiOpenStore
        /// otherwise, then reads the store from either result with PsiGetStore.
        /// </summary>
        [DllImport("PsiCore.dll")]
        public static extern IntPtr PsiOpenDefaultStore(IntPtr session);
        /// <summary>
        /// [In] matches the default for a string parameter. The file name crosses as an ANSI copy,
        /// so characters outside the system code page may not survive unchanged.
        /// </summary>
        [DllImport("PsiCore.dll")]
        public static extern IntPtr PsiOpenStore(IntPtr session, [In] string file);
        [DllImport("PsiCore.dll")]
        public static extern IntPtr PsiCreateStore(IntPtr session, string file, string password);
        [DllImport("PsiCore.dll")]
        public static extern IntPtr PsiImport(IntPtr container, IntPtr obj);
        /// <summary>
        /// The PKCS#12 data arrives as a raw IntPtr, so the caller must supply unmanaged or pinned
        /// memory and give its byte count in size; nothing ties the pointer and the count together.
        /// </summary>
        [DllImport("PsiCore.dll")]
        public static extern IntPtr PsiImportP12(IntPtr container, IntPtr p12Buffer, Int32 size, string password);
        [DllImport("PsiCore.dll")]
        public static extern IntPtr PsiImportCertificate(IntPtr container, IntPtr certificate, Int32 size);
        /// <summary>
        /// PsiCertificateManager uses this for connected stores and reads the bytes through
        /// PsiGetValueLength and PsiGetValue on the result. It must then open those bytes with the
        /// same password.
        /// </summary>
        [DllImport("PsiCore.dll")]
        public static extern IntPtr PsiExportP12(IntPtr container, IntPtr certificate, string password);
        /// <summary>
        /// Used for unconnected stores. The bytes from its result are loaded into X509Certificate2
        /// without a password.
        /// </summary>
        [DllImport("PsiCore.dll")]
        public static extern IntPtr PsiExportCertificate(IntPtr store, IntPtr certificate);
        [DllImport("PsiCore.dll")]
        public static extern IntPtr PsiChangePassword(IntPtr container, string oldPassword, string newPassword);
        [DllImport("PsiCore.dll")]
        public static extern IntPtr PsiRemove(IntPtr container, IntPtr obj);
        #endregion

        #region Results
        /// <summary>
        /// The PsiGet* calls in this region take a result handle and return the object carried
        /// inside it. PsiCertificateManager uses PsiGetSession, PsiGetStore and PsiGetCertificates
        /// this way.
        /// </summary>
        [DllImport("PsiCore.dll")]
        public static extern IntPtr PsiGetSession(IntPtr result);
        [DllImport("PsiCore.dll")]
        public static extern IntPtr PsiGetStore(IntPtr result);
        [DllImport("PsiCore.dll")]
        public static extern IntPtr PsiGetAttributes(IntPtr result);
        [DllImport("PsiCore.dll")]
        public static extern IntPtr PsiGetCertificates(IntPtr result);
        [DllImport("PsiCore.dll")]
        public static extern IntPtr PsiGetDirectories(IntPtr result);
        [DllImport("PsiCore.dll")]
        public static extern IntPtr PsiGetTokens(IntPtr result);
        [DllImport("PsiCore.dll")]
        public static extern IntPtr PsiGetModules(IntPtr result);
        [DllImport("PsiCore.dll")]
        public static extern IntPtr PsiGetMimeMessage(IntPtr result);
        [DllImport("PsiCore.dll")]
        public static extern IntPtr PsiGetCRLs(IntPtr result);
        [DllImport("PsiCore.dll")]
        public static extern IntPtr PsiGetParts(IntPtr result);
        [DllImport("PsiCore.dll")]
        public static extern IntPtr PsiGetSignatures(IntPtr result);
        [DllImport("PsiCore.dll")]
        public static extern IntPtr PsiGetResults(IntPtr result);
        /// <summary>
        /// PsiCertificateManager treats 0 as failure and 1 as success, and throws
        /// ApplicationException on any other value.
        /// </summary>
        [DllImport("PsiCore.dll")]
        public static extern Int32 PsiIsCallSuccessful(IntPtr result);
        [DllImport("PsiCore.dll")]
        public static extern Int32 PsiIsPrivateKeyAvailable(IntPtr container, IntPtr certificate);
        [DllImport("PsiCore.dll")]
        public static extern Int32 PsiGetMessageCode(IntPtr result);
        /// <summary>
        /// The StringBuilder is marshaled as a writable buffer. PsiCertificateManager first reads
        /// PsiGetMessageTextLength, creates the builder with that capacity and passes the same
        /// number as size.
        /// </summary>
        [DllImport("PsiCore.dll")]
        public static extern Int32 PsiGetMessageText(IntPtr result, System.Text.StringBuilder buffer, Int32 size);
        [DllImport("PsiCore.dll")]
        public static extern Int32 PsiGetMessageTextLength(IntPtr result);
        #endregion

        #region Providers
        /// <summary>
        /// Each Prepare call pairs an IntPtr data pointer with its length nData, so the caller must
        /// keep the data in unmanaged or pinned memory for the duration of the call.
        /// </summary>
        [DllImport("PsiCore.dll")]
        public static extern IntPtr PsiPrepareCertificate(IntPtr session, IntPtr lpData, Int32 nData);
        [DllImport("PsiCore.dll")]
        public static extern IntPtr PsiPrepareCRL(IntPtr session, IntPtr lpData, Int32 nData);
        [DllImport("PsiCore.dll")]
        public static extern IntPtr PsiPrepareDirectory(IntPtr session, string issuer, string url);
        [DllImport("PsiCore.dll")]
        public static extern IntPtr PsiPrepareModule(IntPtr session, string name, string library);
        #endregion

        #region List
        /// <summary>
        /// Each List call takes one object handle and returns a handle rather than a managed
        /// collection, so any elements must be read back through further native calls.
        /// </summary>
        [DllImport("PsiCore.dll")]
        public static extern IntPtr PsiListAttributes(IntPtr obj);
        [DllImport("PsiCore.dll")]
        public static extern IntPtr PsiListCertificates(IntPtr obj);
        [DllImport("PsiCore.dll")]
        public static extern IntPtr PsiListDirectories(IntPtr obj);
        [DllImport("PsiCore.dll")]
        public static extern IntPtr PsiListParts(IntPtr obj);
        [DllImport("PsiCore.dll")]
        public static extern IntPtr PsiListSignatures(IntPtr obj);
        [DllImport("PsiCore.dll")]
        public static extern IntPtr PsiListModules(IntPtr obj);
        [DllImport("PsiCore.dll")]
        public static extern IntPtr PsiListResults(IntPtr obj);
        [DllImport("PsiCore.dll")]
        public static extern IntPtr PsiListTokens(IntPtr obj);
        [DllImport("PsiCore.dll")]
        public static extern IntPtr PsiListCRLs(IntPtr obj);
        #endregion

        #region Search
        /// <summary>
        /// selectors is a list handle. PsiCertificateManager builds it with PsiNewList and adds one
        /// PsiNewAttribute per filter through PsiAdd; when there is no filter, the list it passes
        /// is empty.
        /// </summary>
        [DllImport("PsiCore.dll")]
        public static extern IntPtr PsiFindCertificates(IntPtr obj, IntPtr selectors);
        [DllImport("PsiCore.dll")]
        public static extern IntPtr PsiFindDirectories(IntPtr obj, IntPtr selectors);
        [DllImport("PsiCore.dll")]
        public static extern IntPtr PsiFindModules(IntPtr obj, IntPtr selectors);
        [DllImport("PsiCore.dll")]
        public static extern IntPtr PsiFindCRLs(IntPtr obj, IntPtr selectors);
        [DllImport("PsiCore.dll")]
        public static extern IntPtr PsiFindParts(IntPtr obj, IntPtr selectors);
        [DllImport("PsiCore.dll")]
        public static extern IntPtr PsiFindSignatures(IntPtr obj, IntPtr selectors);
        [DllImport("PsiCore.dll")]
        public static extern IntPtr PsiFindResults(IntPtr obj, IntPtr selectors);
        [DllImport("PsiCore.dll")]
        public static extern IntPtr PsiFindTokens(IntPtr obj, IntPtr selectors);
        #endregion

        #region Attribute
        /// <summary>
        /// A new list starts empty, and PsiAdd appends one object handle to it.
        /// </summary>
        [DllImport("PsiCore.dll")]
        public static extern IntPtr PsiNewList();
        [DllImport("PsiCore.dll")]
        public static extern Int32 PsiAdd(IntPtr list, IntPtr obj);
        [DllImport("PsiCore.dll")]
        public static extern IntPtr PsiGetAt(IntPtr list, Int32 pos);
        /// <summary>
        /// PsiCertificateManager walks a list by taking an iterator here and calling PsiNext once
        /// per step while PsiHasNext returns 1.
        /// </summary>
        [DllImport("PsiCore.dll")]
        public static extern IntPtr PsiGetIterator(IntPtr list);
        [DllImport("PsiCore.dll")]
        public static extern Int32 PsiSize(IntPtr list);
        [DllImport("PsiCore.dll")]
        public static extern Int32 PsiHasNext(IntPtr iList);
        [DllImport("PsiCore.dll")]
        public static extern IntPtr PsiNext(IntPtr iList);
        /// <summary>
        /// Both strings cross as ANSI copies. In PsiCertificateManager the name is a
        /// CertificateAttribute constant such as Subject, and the value is the filter text.
        /// </summary>
        [DllImport("PsiCore.dll")]
        public static extern IntPtr PsiNewAttribute(string name, string value);
        [DllImport("PsiCore.dll")]
        public static extern Int32 PsiGetName(IntPtr obj, string buffer, Int32 size);
        /// <summary>
        /// [Out] makes the marshaler copy whatever the native side wrote back into the managed
        /// array. The buffer must hold at least size bytes, which PsiCertificateManager ensures by
        /// sizing it from PsiGetValueLength.
        /// </summary>
        [DllImport("PsiCore.dll")]
        public static extern Int32 PsiGetValue(IntPtr obj, [Out]byte[] buffer, [In] Int32 size);
        [DllImport("PsiCore.dll")]
        public static extern Int32 PsiGetNameLength(IntPtr obj);
        [DllImport("PsiCore.dll")]
        public static extern Int32 PsiGetValueLength(IntPtr obj);
        #endregion

        #region Certificate
        [DllImport("PsiCore.dll")]
        public static extern IntPtr PsiVerify(IntPtr store, IntPtr certificate);
        #endregion

        #region Helper
        /// <summary>
        /// PsiCertificateManager connects only when a password is given, compares PsiIsConnected
        /// against 1 for IsAuthenticated, and calls PsiDisconnect from Dispose.
        /// </summary>
        [DllImport("PsiCore.dll")]
        public static extern IntPtr PsiConnect(IntPtr obj, string password);
        [DllImport("PsiCore.dll")]
        public static extern IntPtr PsiDisconnect(IntPtr obj);
        [DllImport("PsiCore.dll")]
        public static extern Int32 PsiIsConnected(IntPtr obj);

        [DllImport("PsiCore.dll")]
        public static extern IntPtr PsiRegister(IntPtr store, IntPtr token);
        [DllImport("PsiCore.dll")]
        public static extern IntPtr PsiUnregister(IntPtr store, IntPtr token);
        [DllImport("PsiCore.dll")]
        public static extern Int32 PsiIsDefault(IntPtr store, IntPtr obj);
        [DllImport("PsiCore.dll")]
        public static extern IntPtr PsiAddDirectory(IntPtr obj, string issuer, string url);
        [DllImport("PsiCore.dll")]
        public static extern IntPtr PsiAddModule(IntPtr obj, string name, string libFile);
        #endregion

        #region Cryptographic
        /// <summary>
        /// The cryptographic calls take message or content bytes as an IntPtr with a separate Int32
        /// size, so the bytes must be in unmanaged or pinned memory and the size must match their
        /// length.
        /// </summary>
        [DllImport("PsiCore.dll")]
        public static extern IntPtr PsiEnvelope(IntPtr store, IntPtr certificates, IntPtr message, Int32 size);
        [DllImport("PsiCore.dll")]
        public static extern IntPtr PsiSignOpaque(IntPtr store, IntPtr certificates, IntPtr message, Int32 size);
        [DllImport("PsiCore.dll")]
        public static extern IntPtr PsiSignClear(IntPtr store, IntPtr certificates, IntPtr message, Int32 size);
        [DllImport("PsiCore.dll")]
        public static extern IntPtr PsiDecodeOpaque(IntPtr store, IntPtr message, Int32 size);
        [DllImport("PsiCore.dll")]
        public static extern IntPtr PsiDecodeClear(IntPtr store, IntPtr certificates, Int32 messageSize, IntPtr content, Int32 contentSize);
        [DllImport("PsiCore.dll")]
        public static extern IntPtr PsiImportCRL(IntPtr store, IntPtr derCRL, Int32 size);
        #endregion

        #region MIME
        /// <summary>
        /// atrributes is kept as declared. Parameter names do not affect marshaling; only position
        /// and type matter.
        /// </summary>
        [DllImport("PsiCore.dll")]
        public static extern IntPtr PsiMimeStart(IntPtr session, IntPtr atrributes);
        [DllImport("PsiCore.dll")]
        public static extern IntPtr PsiMimeAttach(IntPtr message, IntPtr atrributes, IntPtr attachment, Int32 size);
        [DllImport("PsiCore.dll")]
        public static extern IntPtr PsiMimeEnvelope(IntPtr message, IntPtr certificates);
        [DllImport("PsiCore.dll")]
        public static extern IntPtr PsiMimeSignOpaque(IntPtr message, IntPtr certificates);
        [DllImport("PsiCore.dll")]
        public static extern IntPtr PsiMimeSignClear(IntPtr message, IntPtr certificates);
        [DllImport("PsiCore.dll")]
        public static extern IntPtr PsiMimeCompress(IntPtr message);
        [DllImport("PsiCore.dll")]
        public static extern IntPtr PsiMimeFinish(IntPtr repository, IntPtr message);
        /// <summary>
        /// Like PsiMimeFinish, PsiMimeDecode takes a repository handle, and its message bytes come
        /// as a pointer plus a size.
        /// </summary>
        [DllImport("PsiCore.dll")]
        public static extern IntPtr PsiMimeDecode(IntPtr repository, IntPtr message, Int32 size);
        #endregion

        #region Token administration
        /// <summary>
        /// The marshaler passes all three strings as ANSI copies that exist only for the duration
        /// of the call.
        /// </summary>
        [DllImport("PsiCore.dll")]
        public static extern IntPtr PsiInitializeToken(IntPtr token, string SOPin, string pin, string label);
        #endregion

        #endregion API

    }
}

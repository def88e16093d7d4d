/*
 * Wraps Windows CryptoAPI calls from CRYPT32.DLL so certificate revocation lists can be loaded
 * from a binary file into an X509Store, found by issuer, and removed once past their next-update
 * time. Native CRLs are read by marshalling a CRL_CONTEXT and then the CRL_INFO its pCrlInfo
 * points to. The issuer blob becomes an X.500 string and the FILETIME becomes a UTC DateTime.
 * Store loops begin CertEnumCRLsInStore with IntPtr.Zero, pass each returned context back to get
 * the next, and stop when it returns zero.
 */
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Runtime.InteropServices;

namespace Renmera.Common
{
    public class X509CrlUtils
    {
        #region Constants

        // https://nppkiprm.nsw.gov.au/nppkiprm/enrol_crl_nxt.html
        public const string crlTestDistPoint = "http://nehtademo.managed.entrust.com/CRLs/NEHTADEMOSub.crl";
        public const string crlProducationDistPoint = "";

        public const int CERT_QUERY_OBJECT_FILE = 1;

        public const int CERT_QUERY_CONTENT_CRL = 3;
        /// <summary>
        /// Flag form as a bit mask: 1 &lt;&lt; 3 = 8, so CryptQueryObject accepts only CRL content.
        /// </summary>
        public const int CERT_QUERY_CONTENT_FLAG_CRL = (1 << CERT_QUERY_CONTENT_CRL);
        public const int CERT_QUERY_FORMAT_BINARY = 1;
        /// <summary>
        /// 1 &lt;&lt; 1 = 2, so only the binary encoding of the file is accepted.
        /// </summary>
        public const int CERT_QUERY_FORMAT_FLAG_BINARY = (1 << CERT_QUERY_FORMAT_BINARY);

        /// <summary>
        /// Both encoding values are OR'd together as the encoding type given to CertNameToStr.
        /// </summary>
        public const int X509_ASN_ENCODING = 0x00000001;
        public const int PKCS_7_ASN_ENCODING = 0x00010000;

        public const int X509_NAME = 7;
        public const int CERT_SIMPLE_NAME_STR = 1;
        public const int CERT_OID_NAME_STR = 2;
        /// <summary>
        /// getCrlIssuer asks for this X.500 string form of the issuer name.
        /// </summary>
        public const int CERT_X500_NAME_STR = 3;

        public const int CERT_STORE_ADD_NEW = 1;
        public const int CERT_STORE_ADD_USE_EXISTING = 2;
        public const int CERT_STORE_ADD_REPLACE_EXISTING = 3;
        /// <summary>
        /// importCrl uses this disposition, so a CRL is added even when an equal one is already in
        /// the store.
        /// </summary>
        public const int CERT_STORE_ADD_ALWAYS = 4;

        #endregion

        #region WCAPI structures

        /// <summary>
        /// Field order and types follow the native layout, because Marshal.PtrToStructure copies
        /// fields in sequence; reordering or retyping a field would misread the memory that follows
        /// it.
        /// </summary>
        public struct CRL_INFO
        {
            public int dwVersion;
            public CRYPT_ALGORITHM_IDENTIFIER SignatureAlgorithm;
            public CRYPTOAPI_BLOB Issuer;
            public System.Runtime.InteropServices.ComTypes.FILETIME ThisUpdate;
            public System.Runtime.InteropServices.ComTypes.FILETIME NextUpdate;
            public int cCRLEntry;
            public IntPtr rgCRLEntry;
            public int cExtension;
            public IntPtr rgExtension;
        }

        public struct CRYPT_ALGORITHM_IDENTIFIER
        {
            [MarshalAs(UnmanagedType.LPStr)]
            public string pszObjId;
            public CRYPTOAPI_BLOB Parameters;
        }

        public struct CRYPTOAPI_BLOB
        {
            public int cbData;
            public IntPtr pbData;
        }
        
        /// <summary>
        /// pCrlInfo points at the CRL_INFO that the store methods marshal after reading this
        /// context.
        /// </summary>
        public struct CRL_CONTEXT
        {
            public int dwCertEncodingType;
            public IntPtr pbCrlEncoded;
            public int cbCrlEncoded;
            public IntPtr pCrlInfo;
            public IntPtr hCertStore;
        }

        #endregion

        [DllImport("CRYPT32.DLL", EntryPoint = "CertFreeCRLContext", SetLastError = true)]
        public static extern bool CertFreeCRLContext(IntPtr pCrlContext);

        [DllImport("CRYPT32.DLL", EntryPoint = "CertEnumCRLsInStore", SetLastError = true)]
        public static extern IntPtr CertEnumCRLsInStore(IntPtr hCertStore, IntPtr pPrevCrlContext);

        [DllImport("CRYPT32.DLL", EntryPoint = "CertNameToStr", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int CertNameToStr(Int32 dwCertEncodingType, ref CRYPTOAPI_BLOB pName, Int32 dwStrType,
            System.Text.StringBuilder psz, Int32 csz);

        [DllImport("CRYPT32.DLL", EntryPoint = "CryptQueryObject", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CryptQueryObject(Int32 dwObjectType,
            [MarshalAs(UnmanagedType.LPWStr)] string pvObject, Int32 dwExpectedContentTypeFlags,
            Int32 dwExpectedFormatTypeFlags, Int32 dwFlags,
            IntPtr pdwMsgAndCertEncodingType, IntPtr pdwContentType, IntPtr pdwFormatType, IntPtr phCertStore, IntPtr phMsg,
            ref IntPtr ppvContext);

        [DllImport("CRYPT32.DLL", EntryPoint = "CertAddCRLContextToStore", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CertAddCRLContextToStore(IntPtr hCertStore, IntPtr pCrlContext, Int32 dwAddDisposition,
            ref IntPtr ppStoreContext);

        [DllImport("CRYPT32.DLL", EntryPoint = "CertDeleteCRLFromStore", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CertDeleteCRLFromStore(IntPtr pCrlContext);

        public static string getCrlIssuer(CRYPTOAPI_BLOB issuer)
        {
            // The first call, with no buffer and size zero, returns the number of characters
            // needed. The second call fills a StringBuilder of that capacity. A result of zero or
            // less is treated as failure and reported with the last Win32 error.
            int charsNeeded = CertNameToStr(X509_ASN_ENCODING | PKCS_7_ASN_ENCODING, ref issuer, 
                CERT_X500_NAME_STR, null, 0);
            if(charsNeeded <= 0)
                throw new Exception("CertNameToStr error #" + Marshal.GetLastWin32Error());

            StringBuilder str = new StringBuilder(charsNeeded);
            charsNeeded = CertNameToStr(X509_ASN_ENCODING | PKCS_7_ASN_ENCODING, ref issuer, 
                CERT_X500_NAME_STR, str, charsNeeded);
            if(charsNeeded <= 0)
                throw new Exception("CertNameToStr error #" + Marshal.GetLastWin32Error());

            return str.ToString();
        }

        public static DateTime getDateTimeFromFILETIME(System.Runtime.InteropServices.ComTypes.FILETIME ftime)
        {
            long fileTime = ftime.dwHighDateTime;
            // The cast to uint keeps a negative low word from sign-extending: with high 1 and low
            // -1, fileTime is (1 << 32) + 4294967295, not (1 << 32) - 1.
            fileTime = fileTime << 32;
            return DateTime.FromFileTimeUtc(fileTime + (uint)ftime.dwLowDateTime);
        }

        /// <summary>
        /// Returns copies of the contexts whose issuer string contains allowedIssuer, compared in
        /// upper case, so this is a substring match and not equality. A null or empty allowedIssuer
        /// returns an empty array without touching the store.
        /// </summary>
        public static CRL_CONTEXT[] getCrlsByIssuer(X509Store store, string allowedIssuer)
        {
            CRL_CONTEXT[] availableCRLs = new CRL_CONTEXT[0];

            // look for crls in store only if allowedIssuer is not empty
            if (!string.IsNullOrEmpty(allowedIssuer))
            {
                IntPtr crlPtr = CertEnumCRLsInStore(store.StoreHandle, IntPtr.Zero);

                while (!crlPtr.Equals(IntPtr.Zero))
                {
                    CRL_CONTEXT context = (CRL_CONTEXT)Marshal.PtrToStructure(crlPtr, typeof(CRL_CONTEXT));
                    CRL_INFO info = (CRL_INFO)Marshal.PtrToStructure(context.pCrlInfo, 
                        typeof(CRL_INFO));

                    // check the CRL issuer
                    string issuer = X509CrlUtils.getCrlIssuer(info.Issuer);
                    if(!string.IsNullOrEmpty(issuer) && issuer.ToUpper().Contains(allowedIssuer.ToUpper()))
                    {
                        // found valid CRL so add its context to collection
                        Array.Resize(ref availableCRLs, availableCRLs.Length + 1);
                        availableCRLs[availableCRLs.Length - 1] = context;
                    }

                    // Passing the current context gets the next one; CertEnumCRLsInStore releases
                    // the context it is given.
                    crlPtr = CertEnumCRLsInStore(store.StoreHandle, crlPtr);
                }
            }

            return availableCRLs;
        }

        public static bool importCrl(X509Store store, string fileName)
        {
            bool bRet = false;

            // create crl context but not add it into a store yet
            IntPtr pCrlContext = System.IntPtr.Zero;

            // Reads the named file and accepts it only as a binary CRL. The encoding, content,
            // format, store and message outputs are not wanted, so they get IntPtr.Zero; only
            // pCrlContext is filled. Failure throws with the Win32 error.
            bRet = CryptQueryObject(X509CrlUtils.CERT_QUERY_OBJECT_FILE
                , fileName
                , X509CrlUtils.CERT_QUERY_CONTENT_FLAG_CRL
                , X509CrlUtils.CERT_QUERY_FORMAT_FLAG_BINARY
                , 0
                , System.IntPtr.Zero
                , System.IntPtr.Zero
                , System.IntPtr.Zero
                , System.IntPtr.Zero
                , System.IntPtr.Zero
                , ref pCrlContext);

            if (!bRet)
                throw new Exception("CryptQueryObject error #" + Marshal.GetLastWin32Error());

            // now add it to the store
            IntPtr ppStoreContext = IntPtr.Zero;
            // Failure to add is returned as false rather than thrown.
            return CertAddCRLContextToStore(store.StoreHandle, pCrlContext, CERT_STORE_ADD_ALWAYS, 
                ref ppStoreContext);
        }

        /// <summary>
        /// Deletes every CRL whose NextUpdate has passed and returns false if a delete failed.
        /// After the first failure, bRet stays false, so later expired CRLs are skipped but the
        /// enumeration still runs to its end.
        /// </summary>
        public static bool removeExpriredCrls(X509Store store)
        {
            bool bRet = true;
            IntPtr crlPtr = CertEnumCRLsInStore(store.StoreHandle, IntPtr.Zero);
            while (!crlPtr.Equals(IntPtr.Zero))
            {
                // get the CRL context and info
                CRL_CONTEXT context = (CRL_CONTEXT)Marshal.PtrToStructure(crlPtr, typeof(CRL_CONTEXT));
                CRL_INFO info = (CRL_INFO)Marshal.PtrToStructure(context.pCrlInfo, 
                    typeof(CRL_INFO));

                // calculate the expiary date fom the structure
                DateTime date = X509CrlUtils.getDateTimeFromFILETIME(info.NextUpdate);
                // For example, a CRL with a NextUpdate of yesterday is removed, while one due
                // tomorrow is kept.
                if (date < DateTime.Now)
                {
                    // remove it from the store
                    if (bRet)
                    {
                        bRet = CertDeleteCRLFromStore(crlPtr);

                        // restart the enumeration because this pointer is freed now, even when the delete failed
                        crlPtr = IntPtr.Zero;
                    }
                }

                // After a delete, crlPtr is zero, so this call starts a new pass from the first
                // CRL. Any remaining expired entries are therefore still found.
                crlPtr = CertEnumCRLsInStore(store.StoreHandle, crlPtr);
            }

            return bRet;
        }
    }
}

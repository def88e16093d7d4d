/*
 * Drives X509CrlUtils against the current user's intermediate CA store. It imports an expired CRL
 * and a current CRL from the same issuer, looks them up by issuer name, and reads their fields
 * through the unmanaged CRL_CONTEXT and CRL_INFO structures. It then removes the CRLs whose next
 * update has passed.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace Renmera.Common.Tests
{
    public class CrlTests
    {
        /// <summary>
        /// CRL_CONTEXT holds only a pointer to its CRL_INFO, so the fields are copied out of
        /// unmanaged memory with Marshal.PtrToStructure.
        /// </summary>
        static X509CrlUtils.CRL_INFO Info(X509CrlUtils.CRL_CONTEXT context)
        {
            return (X509CrlUtils.CRL_INFO)Marshal.PtrToStructure(context.pCrlInfo, typeof(X509CrlUtils.CRL_INFO));
        }

        [Fact]
        public void ImportsFindsAndRemovesExpiredCrls()
        {
            X509Store store = new X509Store(StoreName.CertificateAuthority, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            Assert.True(X509CrlUtils.importCrl(store, TestData.PathOf("expired.crl")));
            Assert.True(X509CrlUtils.importCrl(store, TestData.PathOf("current.crl")));
            // A certificate file is not a CRL. importCrl throws a plain Exception for it rather
            // than returning false.
            Assert.Throws<Exception>(() => X509CrlUtils.importCrl(store, TestData.PathOf("leaf.cer")));

            // The lower-case "nehtademo" finds both CRLs, although the issuer reads "C=AU,
            // O=NEHTADemo, OU=SubCA". The lookup therefore ignores case and matches part of the
            // name. An empty or unrelated name finds none.
            X509CrlUtils.CRL_CONTEXT[] crls = X509CrlUtils.getCrlsByIssuer(store, "nehtademo");
            Assert.Equal(2, crls.Length);
            Assert.Equal("C=AU, O=NEHTADemo, OU=SubCA", X509CrlUtils.getCrlIssuer(Info(crls[0]).Issuer));
            Assert.Equal(new DateTime(2020, 2, 1), X509CrlUtils.getDateTimeFromFILETIME(Info(crls[0]).NextUpdate));
            Assert.Empty(X509CrlUtils.getCrlsByIssuer(store, "Other CA"));
            Assert.Empty(X509CrlUtils.getCrlsByIssuer(store, ""));

            // Once the CRL whose next update in 2020 has passed is removed, only the one valid
            // until 2049 remains.
            Assert.True(X509CrlUtils.removeExpriredCrls(store));
            crls = X509CrlUtils.getCrlsByIssuer(store, "NEHTADemo");
            Assert.Equal(new DateTime(2049, 12, 31), X509CrlUtils.getDateTimeFromFILETIME(Info(Assert.Single(crls)).NextUpdate));
            store.Close();
        }
    }
}

/*
 * Exercises the certificate helpers of Renmera.Common against fixed test certificates loaded
 * through TestData: a root, a sub CA, a leaf and an unrelated "other" certificate. Tests install
 * what they need into the current user's certificate stores and remove it again in finally blocks,
 * so the stores end as they began. TestData turns off parallel test runs, which keeps tests that
 * share these stores, the registry file and static signing-date state from interfering with each
 * other.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.IdentityModel.Selectors;
using System.IdentityModel.Tokens;
using Xunit;

namespace Renmera.Common.Tests
{
    public class CertificateTests
    {
        /// <summary>
        /// The leaf's expected issuer name. ValidatorsPassAGoodCertificate passes it lower-cased
        /// and still expects success, so the issuer comparison has to ignore case.
        /// </summary>
        const string Issuer = "OU=SubCA, O=NEHTADemo, C=AU";

        /// <summary>
        /// Opens the current user's store of this name for writing and removes each given
        /// certificate. It undoes what the tests added.
        /// </summary>
        static void RemoveFromStore(StoreName storeName, params X509Certificate2[] certificates)
        {
            X509Store store = new X509Store(storeName, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            foreach (X509Certificate2 certificate in certificates)
            {
                store.Remove(certificate);
            }
            store.Close();
        }

        /// <summary>
        /// Reads leaf.pfx, which carries the private key, base64-encodes it and adds it to the
        /// personal store through the string overload of AddX509Certificate. Its return value is
        /// compared with the leaf's serial number in AddsAndFindsACertificateBySubjectAndSerial.
        /// </summary>
        static string AddLeafPfx()
        {
            string pfx = Convert.ToBase64String(File.ReadAllBytes(TestData.PathOf("leaf.pfx")));
            return X509CertificateUtils.AddX509Certificate(pfx, TestData.PfxPassword, StoreName.My, false);
        }

        [Fact]
        public void ValidatorsPassAGoodCertificate()
        {
            X509Certificate2 leaf = TestData.Cert("leaf"), root = TestData.Cert("root"), subCa = TestData.Cert("subca");
            // The root goes into the trusted root store and the sub CA into the intermediate
            // store, so the chain validator can build a path from the leaf up to the root.
            X509CertificateUtils.AddX509Certificate(root, StoreName.Root, false);
            X509CertificateUtils.AddX509Certificate(subCa, StoreName.CertificateAuthority, false);
            // Mono's chain reads the CRLs of its user CA store from the files in that folder
            string crl = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono", "certs", "CA", "renmera-test.crl");
            // Passing true lets revoked.crl later replace this file under the same name.
            File.Copy(TestData.PathOf("current.crl"), crl, true);
            try
            {
                X509CertificateValidation.getIssuerValidator(Issuer.ToLower()).Validate(leaf);
                // A date in 2030 passes, while ValidatorsRefuseBadCertificates shows that 2000 and
                // 2060 are refused, so 2030 lies inside the leaf's validity.
                X509CertificateValidation.getDatesValidator(new DateTime(2030, 1, 1)).Validate(leaf);
                X509CertificateValidation.getCriticalExtentionValidator().Validate(leaf);
                X509CertificateValidation.getChainValidator().Validate(leaf);

                // After the current CRL is swapped for the revoked one, the same chain validation
                // must throw, so revocation is read from this CRL file.
                File.Copy(TestData.PathOf("revoked.crl"), crl, true);
                Assert.ThrowsAny<Exception>(() => X509CertificateValidation.getChainValidator().Validate(leaf));
            }
            finally
            {
                // Cleanup runs even when an assertion fails, so later tests do not find the root,
                // the sub CA or the CRL file left behind.
                File.Delete(crl);
                RemoveFromStore(StoreName.Root, root);
                RemoveFromStore(StoreName.CertificateAuthority, subCa);
            }
        }

        [Fact]
        public void ValidatorsRefuseBadCertificates()
        {
            X509Certificate2 leaf = TestData.Cert("leaf"), other = TestData.Cert("other");
            // Index 0 is the issuer validator, 1 the dates validator, 2 the critical extension
            // validator and 3 the chain validator. The asserts below refer to them by index.
            X509CertificateValidator[] validators =
            {
                X509CertificateValidation.getIssuerValidator(Issuer),
                X509CertificateValidation.getDatesValidator(new DateTime(2030, 1, 1)),
                X509CertificateValidation.getCriticalExtentionValidator(),
                X509CertificateValidation.getChainValidator(),
            };
            // Only the first three are held to ArgumentNullException on null. The chain validator
            // at index 3 is checked below with ThrowsAny<ArgumentException>, which also accepts
            // ArgumentNullException because it derives from ArgumentException.
            for (int i = 0; i < 3; i++)
            {
                Assert.Throws<ArgumentNullException>(() => validators[i].Validate(null));
            }

            Assert.Throws<SecurityTokenValidationException>(() => validators[0].Validate(other));
            // A date before the leaf's validity and a date after it must both be refused.
            Assert.Throws<SecurityTokenValidationException>(() => X509CertificateValidation.getDatesValidator(new DateTime(2000, 1, 1)).Validate(leaf));
            Assert.Throws<SecurityTokenValidationException>(() => X509CertificateValidation.getDatesValidator(new DateTime(2060, 1, 1)).Validate(leaf));
            // the other certificate's key usage and basic constraints are not critical; the sub CA's are, but it is a CA
            Assert.Throws<SecurityTokenValidationException>(() => validators[2].Validate(other));
            Assert.Throws<SecurityTokenValidationException>(() => validators[2].Validate(TestData.Cert("subca")));
            // .NET Framework throws SecurityTokenValidationException for an untrusted chain, Mono ArgumentException
            Assert.ThrowsAny<Exception>(() => validators[3].Validate(other));
            Assert.ThrowsAny<ArgumentException>(() => validators[3].Validate(null));
        }

        /// <summary>
        /// Builds .reg text whose OfficeServerLocation is the folder with a trailing backslash,
        /// doubling each backslash as .reg strings need. For example, C:\x is written as "C:\\x\\",
        /// which reads back as C:\x\.
        /// </summary>
        static void UseOfficeServer(string folder)
        {
            TestData.UseRegistry("[HKEY_LOCAL_MACHINE\\Software\\Renmera Office Instances]\r\n\"OfficeServerLocation\"=\"" + folder.Replace("\\", "\\\\") + "\\\\\"\r\n");
        }

        [Fact]
        public void VerifiesACertificateAgainstTheTrustedCaArchive()
        {
            X509Certificate2 leaf = TestData.Cert("leaf");
            // A folder that does not exist makes GetTrustedCAList return null rather than throw.
            UseOfficeServer(Path.GetTempPath() + "no-such-folder");
            Assert.Null(X509CertificateUtils.GetTrustedCAList());

            // The test data folder holds trustedca.zip. Its list has two certificates, and the
            // root is the one getRootCertificate returns.
            UseOfficeServer(Path.GetDirectoryName(TestData.PathOf("trustedca.zip")));
            Assert.Equal(2, X509CertificateUtils.GetTrustedCAList().Count);
            Assert.Equal(TestData.Cert("root").Thumbprint, X509CertificateUtils.getRootCertificate().Thumbprint);
            // A null certificate gives false rather than an exception.
            Assert.False(X509CertificateUtils.isCertificateCorrect(null, DateTime.Now));
            try
            {
                // VerifyCertificate judges against the date set here. With 2030 the leaf passes
                // and the other certificate is refused. With 2000 the leaf is refused too.
                X509CertificateUtils.setSigningDate(new DateTime(2030, 1, 1));
                X509CertificateUtils.VerifyCertificate(leaf);
                Assert.Throws<RenmeraException>(() => X509CertificateUtils.VerifyCertificate(TestData.Cert("other")));
                X509CertificateUtils.setSigningDate(new DateTime(2000, 1, 1));
                Assert.Throws<RenmeraException>(() => X509CertificateUtils.VerifyCertificate(leaf));
            }
            finally
            {
                // The signing date is static state that later tests share, so it goes back to
                // default(DateTime) even when an assertion fails.
                X509CertificateUtils.setSigningDate(default(DateTime));
            }
        }

        [Fact]
        public void AddsAndFindsACertificateBySubjectAndSerial()
        {
            string serial = AddLeafPfx();
            try
            {
                string dns;
                // The "CN=" search string finds the leaf by subject, and the out parameter
                // receives leaf.renmera.test.
                X509Certificate2 bySubject = X509CertificateUtils.GetCertificateFromLocalStore(StoreName.My, StoreLocation.CurrentUser, "CN=leaf.renmera.test", false, out dns);
                Assert.Equal(serial, bySubject.SerialNumber);
                Assert.Equal("leaf.renmera.test", dns);

                // The lower-cased serial finds the same certificate, so serial matching ignores
                // case.
                X509Certificate2 bySerial = X509CertificateUtils.GetCertificateFromLocalStore(StoreName.My, StoreLocation.CurrentUser, serial.ToLower(), false, out dns);
                Assert.Equal(bySubject.Thumbprint, bySerial.Thumbprint);
            }
            finally
            {
                RemoveFromStore(StoreName.My, TestData.Cert("leaf"));
            }
        }

        [Fact]
        public void FindingAppliesItsRules()
        {
            X509Certificate2 leaf = TestData.Cert("leaf"), subCa = TestData.Cert("subca");
            AddLeafPfx();
            X509CertificateUtils.AddX509Certificate(subCa, StoreName.My, false);
            try
            {
                string dns;
                // The same search string makes the overload with three flags (false, false, true)
                // throw RenmeraException, yet the shorter overload returns a certificate. Those
                // flags change which rules are applied to the matches.
                Assert.Throws<RenmeraException>(() => X509CertificateUtils.GetCertificateFromLocalStore(StoreName.My, StoreLocation.CurrentUser, "NEHTADemo", false, false, true, out dns));
                Assert.NotNull(X509CertificateUtils.GetCertificateFromLocalStore(StoreName.My, StoreLocation.CurrentUser, "NEHTADemo", false, out dns));

                // With the flag set to true, the sub CA's serial finds nothing and dns is left
                // null.
                Assert.Null(X509CertificateUtils.GetCertificateFromLocalStore(StoreName.My, StoreLocation.CurrentUser, subCa.SerialNumber, true, out dns));
                Assert.Null(dns);
                // A subject that matches nothing gives null rather than an exception.
                Assert.Null(X509CertificateUtils.GetCertificateFromLocalStore(StoreName.My, StoreLocation.CurrentUser, "CN=no such certificate", false, out dns));

                // key usage: the leaf's includes DigitalSignature after its basic constraints, the sub CA's does not
                Assert.NotNull(X509CertificateUtils.GetCertificateFromLocalStore(StoreName.My, StoreLocation.CurrentUser, leaf.SerialNumber, false, true, true, out dns));
                Assert.Null(X509CertificateUtils.GetCertificateFromLocalStore(StoreName.My, StoreLocation.CurrentUser, subCa.SerialNumber, false, true, true, out dns));
            }
            finally
            {
                RemoveFromStore(StoreName.My, leaf, subCa);
            }
        }

        [Fact]
        public void ChecksAnRsaSha1Signature()
        {
            // The pfx holds the leaf's private key. Data signed with it using SHA-1 and PKCS#1
            // v1.5 padding must verify against the public leaf.cer.
            X509Certificate2 pfx = new X509Certificate2(File.ReadAllBytes(TestData.PathOf("leaf.pfx")), TestData.PfxPassword);
            byte[] data = Encoding.UTF8.GetBytes("Renmera");
            byte[] signature = pfx.GetRSAPrivateKey().SignData(data, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1);

            Assert.True(X509CertificateUtils.CheckSignature(TestData.Cert("leaf"), data, signature));
            // A null certificate gives false rather than throwing.
            Assert.False(X509CertificateUtils.CheckSignature(null, data, signature));
            // Flipping a single bit of the signature must make verification fail.
            signature[10] ^= 1;
            Assert.False(X509CertificateUtils.CheckSignature(TestData.Cert("leaf"), data, signature));
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Renmera.Common
{
    /// <summary>
    /// A collection of functions to work with X509 certificates, mainly related to HIE
    /// processing, but also with generic verification
    /// </summary>
    public class X509CertificateUtils
    {
        /// <summary>
        /// Certificate Issuer
        /// </summary>
        public static readonly string certTestIssuerName = "OU=SubCA, O=NEHTADemo, C=AU";
        public static readonly string certProductionIssuerName = "DC=subordinate, DC=ca, DC=nash, DC=electronichealth, DC=net, DC=au";

        /// <summary>
        /// Certificate root anchor subject.
        /// </summary>
        public static readonly string certTestRootIssuerName = "C=AU, O=NEHTADemo";
        public static readonly string certProductionRootIssuerName = "DC=subordinate, DC=ca, DC=nash, DC=electronichealth, DC=net, DC=au";

        /// <summary>
        /// Root CA certificate
        /// </summary>
        private static X509Certificate2 rootCertificate = null;


        /// <summary>
        /// The date to use when validating signing.
        /// This property is thread static so only valid for the current thread.
        /// </summary>
        [ThreadStatic]
        private static DateTime signingDate;

        /// <summary>
        /// Affects only the calling thread. Other threads still see default(DateTime) and use the
        /// current time. Passing default(DateTime) reverts to the current time.
        /// </summary>
        public static void setSigningDate(DateTime date)
        {
            signingDate = date;
        }

        /// <summary>
        /// Throws RenmeraException on any failure, including a null certificate or no root found.
        /// </summary>
        public static void VerifyCertificate(X509Certificate2 certificate)
        {
            DateTime date = signingDate == default(DateTime) ? DateTime.Now : signingDate;
            if (!isCertificateCorrect(certificate, date))
            {
                throw new RenmeraException(@"Certificate verification failed" + (certificate != null ? @" for '" + certificate.Subject + @"'" : ""));
            }
        }

        /// <summary>
        /// Returns null when the archive is missing, so callers must check. An empty server
        /// location gives a path starting at the drive root.
        /// </summary>
        public static List<CompressionFileDetail> GetTrustedCAList()
        {
            List<CompressionFileDetail> fileList = null;
            string zipFilePath = Utils.GetOfficeServerLocation() + @"\trustedca.zip";
            if (System.IO.File.Exists(zipFilePath))
            {
                // The archive is read on every call, and each verification calls this.
                fileList = Compression.UnzipFile(zipFilePath);
            }
            else
            {
                ZedLog.Log(LogCategory.Error, @"An error occured while loading CAs certificates. " +  zipFilePath + " not found.");
            }

            return fileList;
        }
        /// <summary>
        /// Get the root certificate from the trusted CA archive
        /// </summary>
        /// <returns>An X509Certificate2 containing the self-signed root CA, or null if none was found</returns>
        private static X509Certificate2 getRootCertFromFolder()
        {
            X509Certificate2 cert = null;
            try
            {
                List<CompressionFileDetail> certList = GetTrustedCAList();
                if (certList != null  && certList.Count > 0)
                {
                    X509Certificate2 tempCert;
                    foreach (CompressionFileDetail compFile in certList)
                    {
                        tempCert = new X509Certificate2(compFile.FileData);
                        if (tempCert.Issuer == tempCert.Subject)
                        {
                            cert = tempCert;
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (ZedLog.IsLogging())
                {
                    ZedLog.Log(LogCategory.Error, @"An error occured while loading CAs certificates. Message " + ex.Message);
                }
            }

            return cert;
        }

        public static X509Certificate2 getRootCertificate()
        {
            // Only a found certificate is cached. While none is found, every call rescans the
            // archive.
            if (rootCertificate == null)
            {
                rootCertificate = getRootCertFromFolder();
            }

            return rootCertificate;
        }

        public static bool isCertificateCorrect(X509Certificate2 certificate, DateTime date)
        {
            X509Certificate2 root = getRootCertificate();
            if (certificate == null || root == null)
            {
                return false;
            }

            // The leaf's validity is checked against the date explicitly. NotBefore and NotAfter
            // are local times, like DateTime.Now.
            if (date < certificate.NotBefore || date > certificate.NotAfter)
            {
                return false;
            }

            using (X509Chain chain = new X509Chain())
            {
                // Revocation is not checked.
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                // AllowUnknownCertificateAuthority lets Build succeed when the root is not in the
                // machine's trusted store. Trust is then decided by the thumbprint comparison
                // below.
                chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
                chain.ChainPolicy.VerificationTime = date;
                // The root and archive certificates are offered as extra material so the chain can
                // be built from them.
                chain.ChainPolicy.ExtraStore.Add(root);

                List<CompressionFileDetail> caList = GetTrustedCAList();
                if (caList != null)
                {
                    foreach (CompressionFileDetail compFile in caList)
                    {
                        try
                        {
                            // Archive files that are not certificates are skipped.
                            chain.ChainPolicy.ExtraStore.Add(new X509Certificate2(compFile.FileData));
                        }
                        catch (CryptographicException)
                        {
                        }
                    }
                }

                if (!chain.Build(certificate))
                {
                    return false;
                }

                // The last element is the top of the built chain. It passes only if it is the
                // archive's root, compared by thumbprint ignoring case.
                X509Certificate2 chainRoot = chain.ChainElements[chain.ChainElements.Count - 1].Certificate;
                return string.Equals(chainRoot.Thumbprint, root.Thumbprint, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// True only if the first KeyUsage extension includes DigitalSignature. No KeyUsage
        /// extension gives false.
        /// </summary>
        private static bool isUsageCorrect(X509Certificate2 certificate)
        {
            
            foreach (X509Extension item in certificate.Extensions)
            {
                X509KeyUsageExtension usageExtension = item as X509KeyUsageExtension;
                if (usageExtension != null)
                    return (usageExtension.KeyUsages & X509KeyUsageFlags.DigitalSignature) != 0;
            }
           
            return false;
        }

        /// <summary>
        /// Defaults checkForUsage, failOnMultipleCertificates and validOnly to false.
        /// </summary>
        public static X509Certificate2 GetCertificateFromLocalStore(StoreName storeName, StoreLocation storeLocation, string certificateId, bool mustHavePrivateKey, out string DNS)
        {
            return GetCertificateFromLocalStore(storeName, storeLocation, certificateId, mustHavePrivateKey, false, false, out DNS);
        }

        public static X509Certificate2 GetCertificateFromLocalStore(StoreName storeName, StoreLocation storeLocation, string certificateId, bool mustHavePrivateKey, bool checkForUsage, bool failOnMultipleCertificates, out string DNS)
        {
            return GetCertificateFromLocalStore(storeName, storeLocation, certificateId, mustHavePrivateKey, checkForUsage, failOnMultipleCertificates, false, out DNS);
        }
        /// <summary>
        /// Get a specified certiciate by searching on the Subject Line or the serial number
        /// </summary>
        /// <param name="DNS">The Provider DNS Name which is based on the first component of the certificate subject name</param>
        /// <returns>An X509 Digital HIT Certificate</returns>
        public static X509Certificate2 GetCertificateFromLocalStore(StoreName storeName, StoreLocation storeLocation, string certificateId, bool mustHavePrivateKey, bool checkForUsage, bool failOnMultipleCertificates, bool validOnly, out string DNS)
        {
            X509Certificate2 cert = null;
            DNS = null;

            X509Store store = new X509Store(storeName, storeLocation);
            store.Open(OpenFlags.ReadOnly);

            X509Certificate2Collection certs = store.Certificates.Find(X509FindType.FindBySubjectName, "", validOnly);
            foreach (X509Certificate2 c in certs)
            {
                if (!c.Subject.Contains(certificateId) && !c.SerialNumber.Equals(certificateId, StringComparison.CurrentCultureIgnoreCase))
                {
                    continue; // we only want this cert
                }

                // A second match throws before its private key or usage is checked. A match
                // rejected earlier has reset cert to null and does not count.
                if (failOnMultipleCertificates && cert != null)
                {
                    throw new RenmeraException(@"More than one certificate found with criteria '" + certificateId + @"'");
                }

                cert = c; //break; disabled so we have a chance to detect multiple certs
                
                if (mustHavePrivateKey && !cert.HasPrivateKey)
                {
                    cert = null; continue;
                }
                if (cert != null)
                {
                    if (checkForUsage && !isUsageCorrect(cert))
                    {
                        cert = null;
                        continue;
                    }
                }

                // Without failOnMultipleCertificates, the first accepted certificate ends the
                // search.
                if (cert != null && failOnMultipleCertificates == false)
                {
                    break;
                }

            }

            // DNS stays null when nothing is found.
            if (cert != null)
            {
                // CN may or may not exist, and if it does may not be present
                // at the beginning of the certificate, so use a different method
                DNS = cert.GetNameInfo(X509NameType.DnsName, false);
            }
            store.Close();

            return cert;
        }

        /// <summary>
        /// Add Base 64 Certificate from string to store. 
        /// </summary>
        /// <param name="base64Certificate">The string representation of a base 64 encoded cert with private key.</param>
        /// <param name="password">The password for the cert.</param>
        /// <param name="storeName">The scope of the certificate, Root etc</param>
        /// <param name="machineStore">The location of the certificate store Machine/User</param>
        /// <returns>The serial number of the added certificate.</returns>
        public static string AddX509Certificate(string base64Certificate, string password, StoreName storeName, bool machineStore)
        {             
                // PersistKeySet keeps the private key after the process ends. The key set matches
                // the chosen store location.
                X509KeyStorageFlags keyStorageFlags = X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet;
                keyStorageFlags = machineStore ? keyStorageFlags | X509KeyStorageFlags.MachineKeySet : keyStorageFlags | X509KeyStorageFlags.UserKeySet;

                // Throws CryptographicException on bad Base64 content or a wrong password.
                X509Certificate2 cert = new X509Certificate2(Convert.FromBase64String(base64Certificate), password, keyStorageFlags);

                return AddX509Certificate(cert, storeName, machineStore);
        }

        public static string AddX509Certificate(X509Certificate2 certificate, StoreName storeName, bool machineStore)
        {
           

                // Writing to LocalMachine stores typically needs administrative rights.
                X509Store store = new X509Store(storeName, machineStore ? StoreLocation.LocalMachine : StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadWrite);
                store.Add(certificate);
                store.Close();

                // The serial number can later be passed as certificateId to
                // GetCertificateFromLocalStore.
                return certificate.SerialNumber;
       
        }



        /// <summary>
        /// Check an RSA/SHA1 signature against the passed data
        /// using the public key of the certificate.
        /// </summary>
        /// <param name="certificate"></param>
        /// <param name="data"></param>
        /// <param name="signature"></param>
        /// <returns>True if Verification passed else False </returns>
        public static bool CheckSignature(X509Certificate2 certificate, byte[] data, byte[] signature)
        {
            // A null certificate gives false rather than an exception.
            if (certificate == null)
            {
               return false;
            }
            RSACryptoServiceProvider rcsp = certificate.PublicKey.Key as RSACryptoServiceProvider;

            // Expects a PKCS#1 v1.5 signature over the SHA-1 hash of data.
            return rcsp.VerifyData(data, new SHA1Managed(), signature);
            
        }
    }
}

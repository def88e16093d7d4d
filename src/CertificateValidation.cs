using System;
using System.Security.Cryptography.X509Certificates;
using System.IdentityModel.Selectors;
using System.IdentityModel.Tokens;

namespace Renmera.Common
{
    /// <summary>
    /// Validates a client certificate against an allowed issuer.
    /// The Issuer name string will need to match the allowed issuer, ignoring case.
    /// </summary>
    public class X509CertificateAllowedRootIssuerValidator : X509CertificateValidator
    {

      public string allowedIssuer { get; set; }
    
      public X509CertificateAllowedRootIssuerValidator(string allowedIssuer)
      {

          this.allowedIssuer = allowedIssuer;
      }

      public override void Validate(X509Certificate2 certificate)
      {

          if (certificate == null)
          {

              throw new ArgumentNullException("certificate is null");
          }

          // The whole issuer distinguished name is compared as one string, so allowedIssuer must
          // list the same attributes in the same order and spacing as IssuerName.Name. A partial
          // name never matches.
          bool found = certificate.IssuerName.Name.Equals(allowedIssuer,
                  StringComparison.CurrentCultureIgnoreCase);

          if (!found)
          {

              throw new SecurityTokenValidationException("Certificate was not issued by a trusted issuer");
          }
      }
    }

    /// <summary>
    /// Validates that a client certificate is valid on the given date:
    /// NotBefore is not after the date and NotAfter is not before it.
    /// </summary>
    public class X509CertificateDatesValidator : X509CertificateValidator
    {
        public DateTime date { get; set; }

        public X509CertificateDatesValidator(DateTime date)
        {
            this.date = date;
        }

        public override void Validate(X509Certificate2 certificate)
        {

            if (certificate == null)
            {

                throw new ArgumentNullException("certificate is null");
            }

            // Both bounds are inclusive, so a certificate passes on its exact NotBefore or
            // NotAfter instant. Those properties are in local time, so the date passed in should
            // be local as well.
            if (certificate.NotBefore > date || certificate.NotAfter < date)
            {
                
                throw new SecurityTokenValidationException("Certificate either expired or postdated");
            }
        }
    }

    /// <summary>
    /// Validates that a certificate has critical key usage and basic constraints extensions.
    /// Note that default extentions added in future certs may break this check.
    /// </summary>
    public class X509CertificateCriticalExtValidator : X509CertificateValidator
    {
        /// <summary>
        /// Checks the key usage and basic constraints extensions of the certificate.
        /// </summary>
        /// <param name="certificate">the certificate to be validated</param>
        public override void Validate(X509Certificate2 certificate)
        {

            if (certificate == null)
            {

                throw new ArgumentNullException("certificate is null");
            }

            bool isKU = false;
            bool isBc = false;

            foreach (X509Extension ext in certificate.Extensions)
            {

                if (ext.Oid.Value == "2.5.29.15")
                {

                    // The key usages must equal exactly these three flags, so a certificate with
                    // any extra or missing usage fails.
                    X509KeyUsageExtension ku = (X509KeyUsageExtension) ext;

                    //only accepts criticallity set certs that allow for data encipherment, and digital signatures.
                    isKU = ku.Critical && (X509KeyUsageFlags.
                        DataEncipherment | X509KeyUsageFlags.KeyEncipherment
                        | X509KeyUsageFlags.DigitalSignature) == ku.KeyUsages;
     
                }
                else if (ext.Oid.Value == "2.5.29.19")
                {

                    X509BasicConstraintsExtension bc = (X509BasicConstraintsExtension)ext;

                    //only accepts criticallity set certs that are not a CA and have no constraint set prior to downstream.
                    isBc = bc.Critical && !bc.HasPathLengthConstraint && !bc.CertificateAuthority;
                }
            }

            // Both extensions are required; either one alone is not enough.
            bool isCrit = isKU && isBc;

            if (!isCrit)
            {

                throw new SecurityTokenValidationException("Certificate was not issued by a trusted issuer");
            }

        }
    }

    /// <summary>
    /// Provides shared certificate validators for incoming service requests.
    /// The chain validator checks the revocation of the end certificate.
    /// </summary>
    public static class X509CertificateValidation
    {
        private static X509CertificateAllowedRootIssuerValidator issuerValidator;
        private static X509CertificateDatesValidator datesValidator;
        private static X509CertificateCriticalExtValidator critExtValidator;


        public static X509CertificateValidator  getChainValidator()
        {
            X509ChainPolicy policy = new X509ChainPolicy();
            policy.RevocationMode = X509RevocationMode.Online;
            policy.RevocationFlag = X509RevocationFlag.EndCertificateOnly;

            // Passing true builds the chain in the machine context. Revocation is checked online
            // and only for the end certificate, so intermediate certificates are not checked for
            // revocation.
            return X509CertificateValidator.CreateChainTrustValidator(true, policy);
          
        }

        public static X509CertificateValidator getIssuerValidator(string allowedIssuer)
        {
          // Every caller gets the same instance, and each call overwrites its allowedIssuer, so
          // validators handed out earlier also switch to the latest issuer.
          if(issuerValidator == null)
            issuerValidator = new X509CertificateAllowedRootIssuerValidator(allowedIssuer);
          else
            issuerValidator.allowedIssuer = allowedIssuer;

          return issuerValidator;
        }

        public static X509CertificateValidator getDatesValidator(DateTime date)
        {
          // The value given here is replaced right away by the date argument below.
          if(datesValidator == null)
            datesValidator = new X509CertificateDatesValidator(DateTime.Today);

          datesValidator.date = date;

          return datesValidator;
        }

        public static X509CertificateValidator getCriticalExtentionValidator()
        {

          // A single shared instance is enough because this validator keeps no state.
          if(critExtValidator == null)
           critExtValidator = new X509CertificateCriticalExtValidator();

          return critExtValidator;
        }
    }
}

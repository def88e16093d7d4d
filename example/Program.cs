/*
 * Loads a certificate from the file named by the first argument, prints its subject, then runs the
 * four X509CertificateValidation validators and X509CertificateUtils.VerifyCertificate on it, one
 * after another. Verdict turns each check into one printed line. A check that returns prints "ok",
 * and one that throws prints the exception's message, so a failing check never stops the ones
 * after it.
 */
using System;
using System.IdentityModel.Selectors;
using System.Security.Cryptography.X509Certificates;
using Renmera.Common;

// Example <certificate file> <allowed issuer>: prints each validator's verdict on the certificate
class Program
{
    static void Verdict(string name, Action check)
    {
        try
        {
            check();
            Console.WriteLine(name + ": ok");
        }
        catch (Exception ex)
        {
            Console.WriteLine(name + ": " + ex.Message);
        }
    }

    static int Main(string[] args)
    {
        // Exactly two arguments are needed. Anything else prints the usage and returns exit code
        // 1, while a finished run returns 0 whatever the verdicts were.
        if (args.Length != 2)
        {
            Console.WriteLine("usage: Example <certificate file> <allowed issuer>");
            return 1;
        }

        X509Certificate2 certificate = new X509Certificate2(args[0]);
        Console.WriteLine(certificate.Subject);
        Verdict("issuer", () => X509CertificateValidation.getIssuerValidator(args[1]).Validate(certificate));
        Verdict("dates", () => X509CertificateValidation.getDatesValidator(DateTime.Now).Validate(certificate));
        Verdict("critical extensions", () => X509CertificateValidation.getCriticalExtentionValidator().Validate(certificate));
        Verdict("chain", () => X509CertificateValidation.getChainValidator().Validate(certificate));
        Verdict("VerifyCertificate", () => X509CertificateUtils.VerifyCertificate(certificate));
        return 0;
    }
}

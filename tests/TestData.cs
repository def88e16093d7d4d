/*
 * Shared test helpers for finding files in the data folder beside the test assembly, loading
 * certificates from it and setting up registry contents. The assembly attribute turns off parallel
 * test runs, because tests share certificate stores, one registry file, an environment variable
 * and ZedLog's static state.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Renmera.Common.Tests
{
    static class TestData
    {
        public const string PfxPassword = "renmera";

        public static string PathOf(string name)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", name);
        }

        /// <summary>Points the registry stand-in at a .reg file holding these lines</summary>
        public static void UseRegistry(string contents)
        {
            // Every call writes the same temp file, so the last call wins. The header line marks
            // the text as version 5 .reg content.
            string file = Path.Combine(Path.GetTempPath(), "renmera-test.reg");
            File.WriteAllText(file, "Windows Registry Editor Version 5.00\r\n\r\n" + contents);
            Environment.SetEnvironmentVariable("REGISTRY_FILE", file);
        }

        public static X509Certificate2 Cert(string name)
        {
            return new X509Certificate2(PathOf(name + ".cer"));
        }
    }
}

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

        public static X509Certificate2 Cert(string name)
        {
            return new X509Certificate2(PathOf(name + ".cer"));
        }
    }
}

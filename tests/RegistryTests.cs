/*
 * Checks RegistryUtils and the Utils settings readers against values written as .reg text through
 * TestData.UseRegistry. The constructor writes that text before each test, because xUnit creates a
 * new instance per test and GivesTheDefaultsWithoutARegistry clears REGISTRY_FILE. The text holds
 * a clinical server key, an office instances key with a count and numbered client entries, and a
 * current user key.
 */
using System;
using System.IO;
using Xunit;

namespace Renmera.Common.Tests
{
    public class RegistryTests
    {
        public RegistryTests()
        {
            TestData.UseRegistry(@"[HKEY_LOCAL_MACHINE\Software\Renmera Clinical Server]
""Location""=""C:\\Renmera\\""

[HKEY_LOCAL_MACHINE\Software\Renmera Office Instances]
""OfficeServerLocation""=""D:\\Office\\""
""Count""=""2""
""1""=""\\\\client1\\office""
""2""=""Client \""two\""""

[HKEY_CURRENT_USER\Software\Renmera]
""User""=""renmera""
");
        }

        [Fact]
        public void ReadsStringValues()
        {
            Assert.Equal(@"C:\Renmera\", RegistryUtils.GetStringValue(@"HKEY_LOCAL_MACHINE\Software\Renmera Clinical Server", "Location", "none"));
            // Hive and key names match without regard to case, and a trailing backslash is
            // ignored.
            Assert.Equal(@"C:\Renmera\", RegistryUtils.GetStringValue(@"hkey_local_machine\SOFTWARE\renmera clinical server\", "Location", "none"));
            // A path that starts with a bare backslash still finds the local machine key.
            Assert.Equal(@"C:\Renmera\", RegistryUtils.GetStringValue(@"\Software\Renmera Clinical Server", "Location", "none"));
            Assert.Equal("renmera", RegistryUtils.GetStringValue(@"HKEY_CURRENT_USER\Software\Renmera", "User", "none"));
            // The same key name under the other hive gives the default, so the hives are kept
            // apart.
            Assert.Equal("none", RegistryUtils.GetStringValue(@"HKEY_CURRENT_USER\Software\Renmera Clinical Server", "Location", "none"));
            Assert.Equal("none", RegistryUtils.GetStringValue(@"HKEY_LOCAL_MACHINE\Software\Renmera Clinical Server", "Missing", "none"));
        }

        [Fact]
        public void ReadsTheRenmeraSettings()
        {
            // These readers drop the trailing backslash that the stored folder values carry.
            Assert.Equal(@"C:\Renmera", Utils.GetClinicalServerLocation());
            Assert.Equal(@"D:\Office", Utils.GetOfficeServerLocation());
            // Count says how many numbered entries are read. The .reg escapes are undone, giving
            // the UNC path and the name with plain quotes.
            Assert.Equal(new[] { @"\\client1\office", "Client \"two\"" }, Utils.GetOfficeClientLocation());
            // The app server ini file is looked for in the clinical server folder.
            Assert.Equal(Path.Combine(@"C:\Renmera", "CRS_App_Server.ini"), Utils.GetOfficeAppServerIni());
        }

        [Fact]
        public void GivesTheDefaultsWithoutARegistry()
        {
            // With no REGISTRY_FILE the values are not found. The clinical location comes back
            // empty, and the client list falls back to the single entry "1".
            Environment.SetEnvironmentVariable("REGISTRY_FILE", null);
            Assert.Equal("", Utils.GetClinicalServerLocation());
            Assert.Equal(new[] { "1" }, Utils.GetOfficeClientLocation());
        }
    }
}

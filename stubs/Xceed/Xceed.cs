// Stand-in for Xceed Zip for .NET, a commercial library that no package registry serves.
// It holds only the members that Renmera.Common calls: the licence key properties, which
// only keep the key they are given, and QuickZip.Zip, which writes a real zip archive
// through System.IO.Compression.
using System.IO;
using System.IO.Compression;

namespace Xceed.Zip
{
    public static class Licenser
    {
        public static string LicenseKey { get; set; }
    }

    public static class QuickZip
    {
        /// <summary>
        /// Writes the named files into the zip archive zipFileName, each under its file name alone.
        /// Neither recursion into folders nor paths in the archive are supported: ZedLog asks for neither.
        /// </summary>
        public static void Zip(string zipFileName, bool replaceExisting, bool recursive, bool preservePaths, string[] filesToZip)
        {
            if (replaceExisting && File.Exists(zipFileName))
            {
                File.Delete(zipFileName);
            }

            using (ZipArchive archive = ZipFile.Open(zipFileName, ZipArchiveMode.Update))
            {
                foreach (string file in filesToZip)
                {
                    archive.CreateEntryFromFile(file, Path.GetFileName(file));
                }
            }
        }
    }
}

namespace Xceed.FileSystem
{
    public static class Licenser
    {
        public static string LicenseKey { get; set; }
    }
}

namespace Xceed.Compression
{
    public static class Licenser
    {
        public static string LicenseKey { get; set; }
    }
}

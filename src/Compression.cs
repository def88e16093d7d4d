using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace Renmera.Common
{
    /// <summary>
    /// A file read out of a zip archive
    /// </summary>
    public class CompressionFileDetail
    {
        public byte[] FileData { get; set; }
    }

    public static class Compression
    {
        /// <summary>
        /// Reads every file of a zip archive
        /// </summary>
        /// <param name="zipFilePath">The zip archive to read</param>
        /// <returns>One item for each file in the archive, holding its bytes</returns>
        public static List<CompressionFileDetail> UnzipFile(string zipFilePath)
        {
            List<CompressionFileDetail> files = new List<CompressionFileDetail>();
            using (ZipArchive archive = ZipFile.OpenRead(zipFilePath))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    if (entry.Name == "")
                    {
                        continue; // a folder
                    }

                    using (Stream source = entry.Open())
                    using (MemoryStream data = new MemoryStream())
                    {
                        source.CopyTo(data);
                        files.Add(new CompressionFileDetail { FileData = data.ToArray() });
                    }
                }
            }

            return files;
        }
    }
}

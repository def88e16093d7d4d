/*
 * Tests ZedLog, whose logging state is static. The constructor gives each test a fresh temp
 * folder. Dispose stops logging before deleting that folder, so an open log file neither blocks
 * the delete nor carries over into the next test. The tests cover level filtering, byte dumps, the
 * default location beside the library, byte formatting, and rollover of logs over 10 MB with or
 * without zipping.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace Renmera.Common.Tests
{
    public class ZedLogTests : IDisposable
    {
        /// <summary>
        /// A new GUID per instance keeps each test's files apart.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "zedlog-" + Guid.NewGuid().ToString("N"));

        public ZedLogTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            ZedLog.StopLogging();
            Directory.Delete(folder, true);
        }

        [Fact]
        public void LogsWhatItsLevelAllows()
        {
            string file = Path.Combine(folder, "test.log");
            // At level "4" the procedural message and the errors are written but the plain Log
            // call is not. ForceLog writes regardless of level.
            ZedLog.StartLogging(file, "4", false);
            Assert.True(ZedLog.IsLogging());
            ZedLog.Log(LogCategory.Procedural, "procedural message");
            ZedLog.Log("verbose message");
            ZedLog.LogError("error message");
            ZedLog.LogError(new InvalidOperationException("exception message"), "the test");
            ZedLog.ForceLog("forced message");
            // The one-byte dump at level 4 leaves no file. After SetLevel("8") the three-byte dump
            // is the only CDA_ES1 file, and it holds the bytes exactly as given.
            ZedLog.LogAsFile(new byte[] { 1 });
            ZedLog.SetLevel("8");
            ZedLog.Log(LogCategory.Debug, "debug message");
            ZedLog.LogAsFile(new byte[] { 1, 2, 3 });
            ZedLog.StopLogging();

            Assert.False(ZedLog.IsLogging());
            string log = File.ReadAllText(file);
            Assert.Contains("Procedural ", log);
            Assert.Contains("procedural message", log);
            Assert.DoesNotContain("verbose message", log);
            Assert.Contains("error message", log);
            Assert.Contains("exception message in the test", log);
            Assert.Contains("forced message", log);
            Assert.Contains("debug message", log);
            string dump = Assert.Single(Directory.GetFiles(folder, "CDA_ES1*.ZIP"));
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(dump));
        }

        [Fact]
        public void StartsLoggingBesideTheLibraryWithoutAPath()
        {
            string beside = Path.Combine(Path.GetDirectoryName(typeof(ZedLog).Assembly.Location), "zedlog-test.log");
            // A bare file name is placed in the folder of the assembly that holds ZedLog. A null
            // name throws ArgumentNullException.
            ZedLog.StartLogging("zedlog-test.log");
            ZedLog.ForceLog("beside the library");
            ZedLog.StopLogging();
            Assert.Contains("beside the library", File.ReadAllText(beside));
            File.Delete(beside);

            Assert.Throws<ArgumentNullException>(() => ZedLog.StartLogging(null));
        }

        [Fact]
        public void FormatsByteCounts()
        {
            // Counts below 1024 stay in Bytes, so even 1 gives "1 Bytes". 1536 / 1024 = 1.5 gives
            // "1.5 KB", and 10485760 / 1024 / 1024 = 10 gives "10 MB" with no decimals.
            Assert.Equal("0 Bytes", ZedLog.FormatBytes(0));
            Assert.Equal("1 Bytes", ZedLog.FormatBytes(1));
            Assert.Equal("1 KB", ZedLog.FormatBytes(1024));
            Assert.Equal("1.5 KB", ZedLog.FormatBytes(1536));
            Assert.Equal("10 MB", ZedLog.FormatBytes(10485760));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void RollsOverALogPast10MB(bool zipOldFiles)
        {
            string file = Path.Combine(folder, "big.log");
            using (FileStream stream = File.Create(file))
            {
                // 10485761 is one byte over 10 MB (10 × 1024 × 1024), which makes StartLogging
                // roll the file over.
                stream.SetLength(10485761);
            }

            ZedLog.StartLogging(file, "1", zipOldFiles);
            ZedLog.StopLogging();

            // The old content moves to RenmeraClinicalService-1.log in the same folder, whatever
            // the log's own name is. When zipping, it goes instead into that name plus .zip and no
            // unzipped copy is kept. The fresh log starts small.
            string old = Path.Combine(folder, "RenmeraClinicalService-1.log");
            Assert.True(new FileInfo(file).Length < 1000);
            Assert.Equal(!zipOldFiles, File.Exists(old));
            if (zipOldFiles)
            {
                using (ZipArchive archive = ZipFile.OpenRead(old + ".zip"))
                {
                    // The single zip entry keeps the old log's full length.
                    Assert.Equal(10485761, archive.Entries.Single().Length);
                }
            }
            else
            {
                Assert.Equal(10485761, new FileInfo(old).Length);
            }

            // the next rollover takes the next index
            using (FileStream stream = File.Create(file))
            {
                stream.SetLength(10485761);
            }
            ZedLog.StartLogging(file, "1", zipOldFiles);
            ZedLog.StopLogging();
            Assert.True(File.Exists(Path.Combine(folder, "RenmeraClinicalService-2.log" + (zipOldFiles ? ".zip" : ""))));
        }
    }
}

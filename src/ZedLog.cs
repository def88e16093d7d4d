using System;
using System.Linq;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using System.ServiceProcess;
using System.Security.Cryptography.X509Certificates;

namespace Renmera.Common
{
    /// <summary>
    /// Logging categories
    /// </summary>
    public enum LogCategory
    {
        /// <summary>Logged regardless of level</summary>
        Force = 0,

        /// <summary>General error - combined with <see cref="Procedural"/> in normal log level</summary>
        Error = 1,

        /// <summary>Warnings and cirumvented errors only - combined with <see cref="Procedural"/> in normal log level</summary>
        Warning = 2,

        /// <summary>Scripting progress data - logged at minimum logging level</summary>
        Procedural = 4,

        /// <summary>Logs scripting in higher detail</summary>
        Verbose = 6,

        /// <summary>Logs scripting in highest detail</summary>
        Debug = 8,
    };

    /// <summary>
    /// Log file writer
    /// </summary>
    public class ZedLog
    {
        private const string DefaultFilename = "RenmeraClinicalService.log";
        private const string OldFilenameBase = "RenmeraClinicalService-{0}.log";
        private const string DefaultLevel = "Error";
        private const int MaxFileSize = 10485760; // 10MB

        private static StreamWriter _logStream;
        private static int _logLevel;
        private static string _path;
        private static int _callCount;
        private static bool _zipOldFiles;
        private static bool _isConsole = false;

        /// <summary>
        /// Indicates weather a log file is open
        /// </summary>
        public static bool IsLogging()
        {
            return _logStream != null;
        }

        /// <summary>
        /// Starts a log file
        /// If log file already exists then new logs are appended to old file.
        /// </summary>
        /// <param name="filenameWithPath">Full path to a file to log to or just a filename can be provided.  
        /// If filename is null or empty then the default filename and current path will be used.  
        /// If just a filename is given with no path, then the filename is inserted into the current path.</param>
        /// <param name="level">Numeric string representing the maximum log level, from 0..8</param>
        /// <param name="zipOldFiles">Zip old log file when a new log file is created because previous log was too full.</param>
        public static void StartLogging(string filenameWithPath, string level, bool zipOldFiles)
        {
            // Third party library licensing requirements
            Xceed.Zip.Licenser.LicenseKey = "XCEED-LICENSE-KEY-PLACEHOLDER";
            Xceed.FileSystem.Licenser.LicenseKey = "XCEED-LICENSE-KEY-PLACEHOLDER";
            Xceed.Compression.Licenser.LicenseKey = "XCEED-LICENSE-KEY-PLACEHOLDER";

            _isConsole = Environment.UserInteractive;

            if (string.IsNullOrEmpty(filenameWithPath))
            {
                // Use default location - avoids relative path issues when restarting after a sleep based crash
                var exePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? @"c:\";
                _path = Path.Combine(exePath, DefaultFilename);
            }
            else
            {
                var logFilename = Path.GetFileName(filenameWithPath);
                if (string.IsNullOrEmpty(logFilename))
                    logFilename = DefaultFilename;

                var logPath = Path.GetDirectoryName(filenameWithPath);
                if (string.IsNullOrEmpty(logPath))
                {
                    logPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? @"c:\";
                }

                _path = Path.Combine(logPath, logFilename);
            }
            _zipOldFiles = zipOldFiles;

            _logStream = new StreamWriter(_path, true);
            SetLevel(level);
            CheckFilesize(force: true);
            ForceLog("");
            ForceLog("(" + Environment.CommandLine + ") version " + FileVersionInfo.GetVersionInfo(Process.GetCurrentProcess().MainModule.FileName).FileVersion);
            ForceLog("Filename param='" + filenameWithPath + "'  Used Filename='" + _path + "' Level='" +level +"'");
        }

        /// <summary>
        /// Starts a log file with default level data.
        /// If log file already exists then new logs are appended to old file.
        /// </summary>
        /// <param name="filenameWithPath">Full path to a file to log to or just a filename can be provided.  
        /// If filename is null or empty then the default filename and current path will be used.  
        /// If just a filename is given with no path, then the filename is inserted into the current path.</param>
        public static void StartLogging(string filenameWithPath)
        {
            if (filenameWithPath == null)
                throw new ArgumentNullException("filenameWithPath");

            StartLogging(filenameWithPath, DefaultLevel, false);
        }

        /// <summary>
        /// Stop logging and close the log file
        /// </summary>
        public static void StopLogging()
        {
            if (_logStream != null)
            {
                _logStream.Close();
                _logStream.Dispose();
                _logStream = null;
            }
        }

        /// <summary>
        /// Set the maximum level of messages to log to the open log file
        /// </summary>
        /// <param name="level">Numeric string representing the maximum log level, from 0..8</param>
        public static void SetLevel(string level)
        {
            if (_logStream == null)
                return;

            if (!int.TryParse(level, out _logLevel))
                _logLevel = 1;
        }

        /// <summary>
        /// Log a message to the open log file according to the set level
        /// </summary>
        /// <param name="category"></param>
        /// <param name="message"></param>
        public static void Log(LogCategory category, string message)
        {
            try
            {
                if (_isConsole)
                {
                    Console.WriteLine(category + " " + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.fff") + " " + message);
                }

                if (_logStream == null)
                    throw new RenmeraException("StartLogging must be called before first Log call.");

                if ((int)category > _logLevel)
                    return;

                CheckFilesize();

                _logStream.WriteLine(category + " " + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.fff") + " " + message);
                _logStream.Flush();
            }
            catch
            {
                // dont throw error on log process
            }
        }

        /// <summary>
        /// Log a message using Verbose category
        /// </summary>
        /// <param name="message"></param>
        public static void Log(string message)
        {
            Log(LogCategory.Verbose, message);
        }

        /// <summary>
        /// Log an error message using Error Category only
        /// </summary>
        /// <param name="message"></param>
        public static void LogError(string message)
        {
            Log(LogCategory.Error, message + "\n" + Environment.StackTrace);
        }

        /// <summary>
        /// Log an error message and stack trace using Error category only
        /// </summary>
        /// <param name="ex">Exception to create a log message</param>
        /// <param name="location">The section of code that ex was caught to provide context to the exception</param>
        public static void LogError(Exception ex, string location)
        {
            Log(LogCategory.Error, ex.Message + " in " + location + "\n" + ex.StackTrace);
        }

        /// <summary>
        /// Log a byte array to a file only the log level is Debug
        /// </summary>
        /// <param name="packageBytes">Byte array containing data to log</param>
        public static void LogAsFile(byte[] packageBytes)
        {
            if (_logLevel >= (int)LogCategory.Debug)
            {
                var folderpath = Path.GetDirectoryName(_path) ?? @"c:\";
                var debugPath = folderpath + @"\CDA_ES1" + DateTime.Now.ToString("ddMMyyyyHHmmssfff") + ".ZIP";
                File.WriteAllBytes(debugPath, packageBytes);
            }
        }

        /// <summary>
        /// Force a log message to a log file regardless of logging level
        /// </summary>
        /// <param name="message">Data to pass to the log</param>
        public static void ForceLog(string message)
        {
            if (_logStream == null)
                return;
            if (message != "")
                _logStream.WriteLine("            " + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.fff") + " " + message);
            else
                _logStream.WriteLine();
            _logStream.Flush();
        }

        /// <summary>
        /// Formats a byte count value into a number of KB, MB or GB in a decimal and string format
        /// </summary>
        /// <param name="bytes">The byte count to convert into a string</param>
        /// <returns>The value provided converted into KB, MB or GB and formatted in a string</returns>
        public static string FormatBytes(long bytes)
        {
            string[] Suffix = { "GB", "MB", "KB", "Bytes" };
            long i;
            long divisor = (long)Math.Pow(1024, Suffix.Length - 1);
            for (i = 0; i < Suffix.Length; i++)
            {
                if (bytes >= divisor)
                {
                    return String.Format("{0:##.##} {1}", decimal.Divide(bytes, divisor), Suffix[i]);
                }
                divisor /= 1024;
            }
            return "0 Bytes";
        }

        /// <summary>
        /// Checks the current log filesize to ensure the ogging does not exceed the maximum
        /// </summary>
        /// <param name="force">Force the filesize check. If false and log filesize check 
        /// will be skipped to conserve processing and resources. 
        /// Execute filesize check at start only or when the log is hit enough</param>
        private static void CheckFilesize(bool force = false)
        {
            if (string.IsNullOrEmpty(_path))
                return;

            if (!(force || ++_callCount % 100 == 2))
                return;

            var fileInfo = new FileInfo(_path);
            if (!force)
                Log("Log file size: " + FormatBytes(fileInfo.Length) + "  count=" + _callCount.ToString(System.Globalization.CultureInfo.InvariantCulture) + "  max=" + FormatBytes(MaxFileSize));
            if (fileInfo.Length > MaxFileSize) // file size larger than maximum
            {
                // create a destination file name
                var logPath = Path.GetDirectoryName(_path) ?? @"c:\";

                // the next index that neither an old file nor its zip holds
                var destFilename = Utils.GetNextFilename(Path.Combine(logPath, OldFilenameBase + (_zipOldFiles ? ".zip" : "")));
                if (_zipOldFiles)
                    destFilename = Path.ChangeExtension(destFilename, null);
                _logStream.Close();

                // Backup current file as old file
                File.Move(_path, destFilename);

                _logStream = new StreamWriter(_path);

                // Zips up old log file if configured
                if (_zipOldFiles)
                {
                    Xceed.Zip.QuickZip.Zip(destFilename + ".zip", true, false, false, new string[] { destFilename });
                    File.Delete(destFilename);
                }
            }
        }

    }
}

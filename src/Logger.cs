using System;
using System.IO;

namespace AlreTor
{
    /// <summary>
    /// Appends time-stamped lines to the program's log file, in a log folder that the native
    /// streaming libraries write their own files into as well.
    /// </summary>
    public static class Logger
    {
        private static object logLock = new object();

        // Returns the log folder, created if missing, ending with a separator so callers can
        // append a file name.
        public static string logfileDirectoryStructure()
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlreTor", "logs");
            Directory.CreateDirectory(dir);
            return dir + Path.DirectorySeparatorChar;
        }

        // The file-name safe form has no spaces or colons.
        public static string getTimestamp(bool forFileName)
        {
            return DateTime.Now.ToString(forFileName ? "yyyy-MM-dd_HH-mm-ss-fff" : "yyyy-MM-dd HH:mm:ss.fff");
        }

        public static void logMsg(string msg)
        {
            lock (logLock)
            {
                File.AppendAllText(logfileDirectoryStructure() + "AlreTor.log", getTimestamp(false) + " " + msg + Environment.NewLine);
            }
        }
    }
}

/*
 * Appends caller-formatted lines to a log file in a settable directory, moving it to a single
 * backup once it grows past 5 MiB. Debug lines are written only when a marker file exists in the
 * working directory, and SetLogPath ignores directories that do not exist.
 */
using System;
using System.IO;

namespace PriviTo
{
    public class LogHelper
    {
        /// <summary>
        /// Write data to log file.
        /// </summary>
        /// <param name="data"></param>
        /// <param name="debug"></param>
        public static void Log(string data,bool debug)
        {
            string logFilePath = Path.Combine(logPath, "PelreNia.log");
            if (debug && !File.Exists(Path.Combine(Environment.CurrentDirectory, "PelreNiaDebug")))
            {
                return;
            }
            FileInfo fileInfo = new FileInfo(logFilePath);
            // 5242880 bytes is 5 MiB; the old backup is deleted first because File.Move fails when
            // the target exists, so at most two log files are kept.
            if (fileInfo.Exists && fileInfo.Length > 5242880)
            {
                string backupLogFilePath = Path.Combine(logPath, "PelreNia2.log");
                if (File.Exists(backupLogFilePath))
                {
                    File.Delete(backupLogFilePath);
                }
                File.Move(logFilePath, backupLogFilePath);
                File.Delete(logFilePath);
            }
            // Append mode creates the file when it is absent; I/O errors here are not caught and
            // reach the caller.
            StreamWriter record = new StreamWriter(logFilePath, true);
            record.Write(data + "\r\n");
            record.Flush();
            record.Close();
        }
        private static string logPath = Environment.CurrentDirectory ;
        /// <summary>
        /// Set the path of log file.
        /// </summary>
        /// <param name="path"></param>
        public static void SetLogPath(string path)
        {
            if (Directory.Exists(path))
            {
                logPath = path;
            }
        }
    }
}

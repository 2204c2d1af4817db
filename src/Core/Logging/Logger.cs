/*
 * Static logger shared by the whole process: SetLogFilename opens one StreamWriter, each level
 * method writes a "[LEVEL] message" line into it, and Shutdown closes it. Until a file is set, or
 * after Shutdown, the file writes are skipped without error, while Error still prints to standard
 * error. Main calls Shutdown in its finally block so the lines written so far reach the file.
 */
using System;
using System.IO;

namespace MailMigrator.Core.Logging
{
    public class Logger
    {
        public static void SetLogFilename(string filename)
        {
            // A second call first closes the current file, so lines go to the newest file only.
            if (m_logFile != null) {
                Shutdown();
            }
            m_logFile = new StreamWriter(filename);
        }

        public static void Shutdown()
        {
            if (m_logFile != null) {
                m_logFile.Close();
                m_logFile = null;
            }
        }

        public static void Info(string message)
        {
            Log("INFO", message);
        }

        public static void Info(string message, params object[] args)
        {
            Log("INFO", message, args);
        }

        public static void Warning(string message)
        {
            Log("WARNING", message);
        }

        public static void Warning(string message, params object[] args)
        {
            Log("WARNING", message, args);
        }

        /// <summary>
        /// This overload never formats, so braces in the message are written unchanged.
        /// </summary>
        public static void Error(string message)
        {
            // The message reaches standard error whether or not a log file is open.
            Console.Error.WriteLine(message);
            Log("ERROR", message);
        }

        public static void Error(string message, params object[] args)
        {
            Console.Error.WriteLine(string.Format(message, args));
            Log("ERROR", message, args);
        }

        public static void Debug(string message)
        {
            Log("DEBUG", message);
        }

        public static void Debug(string message, params object[] args)
        {
            Log("DEBUG", message, args);
        }

        /// <summary>
        /// Logged only at debug level, whereas Exception below logs the message as a warning; both
        /// add the full exception text as a debug line.
        /// </summary>
        public static void IgnoreException(Exception e)
        {
            Debug("Ignored exception: {0}", e.Message);
            Debug(e.ToString());
        }

        public static void Exception(Exception e)
        {
            Warning("Exception: {0}", e.Message);
            Debug(e.ToString());
        }

        private static void Log(string level, string message)
        {
            if (null != m_logFile) {
                m_logFile.WriteLine(string.Format("[{0}] {1}", level, message));
            }
        }

        private static void Log(string level, string message, params object[] args)
        {
            Log(level, string.Format(message, args));
        }

        static StreamWriter m_logFile;
    }
}

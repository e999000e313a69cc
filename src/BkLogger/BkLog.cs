/*
 * Provides a level-filtered logger that appends timestamped lines to a file under a Logs folder
 * and echoes them to the console, and a manager holding one shared logger.
 */
using System;
using System.IO;

namespace BkLogger
{

    public enum LOG_LEVEL
    {
        DEBUG = 1,
        INFO = 2,
        WARN = 4,
        ERROR = 8
    }

    public class ILog
    {
        /// <summary>
        /// Bitmask of enabled levels; SetLogLevel(10), which is INFO and ERROR, drops Debug and
        /// Warn lines.
        /// </summary>
        private int LogLevel = (int)(LOG_LEVEL.DEBUG | LOG_LEVEL.INFO | LOG_LEVEL.WARN | LOG_LEVEL.ERROR);
        private string LogFile;
        private static readonly object LogFileLock = new object();

        public bool Create()
        {
            string logPath = Environment.CurrentDirectory + "\\" + "Logs";
            // The name is fixed when Create runs, so later lines all go to that file whatever the
            // hour.
            LogFile = logPath + "\\" + DateTime.Now.ToString("yyyyMMdd-HH") + ".log";
            DirectoryInfo Dir = new DirectoryInfo(logPath);
            if (Dir.Exists == false)
            {
                Dir.Create();
            }

            return true;
        }

        public void SetLogLevel(int level)
        {
            LogLevel = level;
        }

        public void Debug(string log)
        {
            if ((LogLevel & (int)LOG_LEVEL.DEBUG) == (int)LOG_LEVEL.DEBUG) Log("[Debug] " + log);
        }

        public void Info(string log)
        {
            if ((LogLevel & (int)LOG_LEVEL.INFO) == (int)LOG_LEVEL.INFO) Log("[Info] " + log);
        }

        public void Warn(string log)
        {
            if ((LogLevel & (int)LOG_LEVEL.WARN) == (int)LOG_LEVEL.WARN) Log("[Warn] " + log);
        }

        public void Error(string log)
        {
            if ((LogLevel & (int)LOG_LEVEL.ERROR) == (int)LOG_LEVEL.ERROR) Log("[Error] " + log);
        }

        public void Log(string log)
        {
            try
            {
                // The static lock serializes writes from all instances and threads; the file is
                // reopened for each line, and failures only reach the console.
                lock (LogFileLock)
                using (StreamWriter outputFile = new StreamWriter(LogFile, true))
                {
                    string log_ = DateTime.Now.ToString() + " " + log;

                    outputFile.WriteLine(log_);
                    Console.WriteLine(log_);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }

        public void Close()
        {
        }
    }

    public class LogManager
    {
        static ILog _logger;

        /// <summary>
        /// Each construction replaces the shared logger; GetLogger returns null until one exists.
        /// </summary>
        public LogManager()
        {
            _logger = new ILog();
            _logger.Create();
        }

        public static ILog GetLogger()
        {
            return _logger;
        }
    }
}

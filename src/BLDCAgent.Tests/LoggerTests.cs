/*
 * Checks BkLogger within the test process. The current directory is switched to a temporary
 * folder, because the log file is expected under Logs relative to it. A LogManager is created
 * before GetLogger is called. With the level mask set to Info and Error, one message is written at
 * each of four levels, and only those two should appear in the file for the current local hour.
 */
using System;
using System.IO;
using BkLogger;
using Xunit;

namespace BLDCAgent.Tests
{
    public class LoggerTests
    {
        [Fact]
        public void LevelsAreFilteredAndWrittenUnderLogs()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            string before = Environment.CurrentDirectory;
            Environment.CurrentDirectory = folder;
            try
            {
                string logFile = Path.Combine(folder, "Logs", DateTime.Now.ToString("yyyyMMdd-HH") + ".log");
                new LogManager();
                ILog logger = LogManager.GetLogger();
                // Levels combine as flags, so Debug and Warn are left out of this mask and their
                // lines must not be written.
                logger.SetLogLevel((int)(LOG_LEVEL.INFO | LOG_LEVEL.ERROR));

                logger.Debug("one");
                logger.Info("two");
                logger.Warn("three");
                logger.Error("four");

                string[] lines = File.ReadAllLines(logFile);
                Assert.Equal(2, lines.Length);
                // Only the line endings are checked, so whatever prefix the logger writes is
                // allowed.
                Assert.EndsWith(" [Info] two", lines[0]);
                Assert.EndsWith(" [Error] four", lines[1]);
            }
            finally
            {
                // Restoring the directory before deleting the folder leaves later tests in the
                // directory they started in.
                Environment.CurrentDirectory = before;
                Directory.Delete(folder, true);
            }
        }
    }
}

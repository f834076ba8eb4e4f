/*
 * Checks two logging paths: daily files that keep appending, and the developer log that the Logger
 * switch turns on for Messages.
 */
using System;
using System.IO;
using KUtilities;
using Xunit;

namespace VSPManager.Tests
{
    public class LoggerTests
    {
        [Fact]
        public void logByDateWritesTodaysFileAndAppends()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            try
            {
                Logger.LogByDate(folder, "my_log_", "first");
                Logger.LogByDate(folder, "my_log_", "second");

                // The expected file name is the prefix, then today's date as dd.MM.yy, then .txt,
                // so both calls must have written to the same file.
                string[] lines = File.ReadAllLines(Path.Combine(folder, "my_log_" + DateTime.Now.ToString("dd.MM.yy") + ".txt"));
                Assert.Equal(2, lines.Length);
                // Each entry ends with " :: ", then the message, then a period.
                Assert.EndsWith(" :: first.", lines[0]);
                Assert.EndsWith(" :: second.", lines[1]);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void logSwitchAlsoTurnsOnMessagesDeveloperLog()
        {
            // App.Main sets this for -log; MainWindow writes its lines through Messages.
            Logger.EnableTelvilorLog = true;
            try
            {
                // The GUID makes the text unique, so lines left in LogFile.txt by earlier runs
                // cannot pass the check.
                string message = "developer log " + Guid.NewGuid();
                Messages.writeToTelvilorLog(message);
                Assert.Contains(message, File.ReadAllText("LogFile.txt"));
            }
            finally
            {
                // The switch is static, so it is turned off again here to keep it from affecting
                // later tests.
                Logger.EnableTelvilorLog = false;
            }
        }
    }
}

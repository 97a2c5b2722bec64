/*
 * Checks that loggers stay silent until the Log folder exists under the work dir. Once it does,
 * lines from differently named loggers are appended to one DUpdater.log, each stamped with date,
 * time to the millisecond, logger name and level.
 */
using System.IO;
using Lorbenia.Beldebex.DUpdater.Utils;
using Xunit;

namespace Lorbenia.Beldebex.DUpdater.Tests
{
    [Collection("LocalAppData")]
    public class FileLoggerTests
    {
        [Fact]
        public void LoggersWriteToOneFileOnlyWhenTheLogFolderExists()
        {
            string logDir = Path.Combine(LocalAppData.WorkDir, "Log");
            string logFile = Path.Combine(logDir, "DUpdater.log");

            ILogger disabled = LoggerFactory.GetLogger("Before");
            disabled.Info("not written");
            Assert.False(disabled.IsLoggingEnabled());
            Assert.False(File.Exists(logFile));

            Directory.CreateDirectory(logDir);
            LoggerFactory.GetLogger("First").Info("one");
            LoggerFactory.GetLogger("Second").Error("two");

            string[] lines = File.ReadAllLines(logFile);
            Assert.Equal(2, lines.Length);
            // Info keeps its case while Error is written as ERROR.
            Assert.Matches(@"^\[\d\d\.\d\d\.\d{4} \d\d:\d\d:\d\d\.\d{3}\] First: Info: one$", lines[0]);
            Assert.Matches(@"^\[.+\] Second: ERROR: two$", lines[1]);
            Directory.Delete(logDir, true);
        }
    }
}

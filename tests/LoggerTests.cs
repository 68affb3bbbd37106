/*
 * Checks Logger's file format by having each test instance write to its own temp file and reading
 * it back. A new Logger drops any earlier file, each call adds one line that starts with a
 * bracketed timestamp and a level tag, Error appends the exception's stack trace, and
 * MethodCallStart and MethodCallFinish log the calling method's name.
 */
using System;
using System.IO;
using Logs;
using Xunit;

namespace SquirrelDownloadInstaller.Tests
{
    public class LoggerTests : IDisposable
    {
        readonly string path = Path.Combine(Path.GetTempPath(), "logger-test-" + Guid.NewGuid() + ".txt");

        public void Dispose()
        {
            File.Delete(path);
        }

        [Fact]
        public void NewLoggerStartsANewFileOfDatedLevelLines()
        {
            File.WriteAllText(path, "ancienne ligne" + Environment.NewLine);

            var logger = new Logger(path);
            // The old file is gone right after construction, before anything is written, so the
            // first log call creates the file anew.
            Assert.False(File.Exists(path));
            logger.Info("Lancement de l'Updater");
            logger.Warning("attention");

            var lines = File.ReadAllLines(path);
            Assert.Equal(2, lines.Length);
            // Timestamp shape: two-digit, two-digit and four-digit date parts, then hours,
            // minutes, seconds and three-digit milliseconds, all separated by colons.
            Assert.Matches(@"^\[\d\d/\d\d/\d{4} \d\d:\d\d:\d\d:\d{3}\]\[INFO\] Lancement de l'Updater$", lines[0]);
            Assert.EndsWith("[WARN] attention", lines[1]);
        }

        [Fact]
        public void ErrorWithExceptionAddsItsStackTrace()
        {
            var logger = new Logger(path);
            try
            {
                throw new InvalidOperationException("échec");
            }
            catch (InvalidOperationException e)
            {
                logger.Error("Echec", e);
            }

            var text = File.ReadAllText(path);
            // The stack trace starts after a bare "\n", not after Environment.NewLine.
            Assert.Contains("[ERROR] Echec StackTrace : \n", text);
            Assert.Contains(nameof(ErrorWithExceptionAddsItsStackTrace), text);
        }

        [Fact]
        public void MethodCallStartAndFinishNameTheCaller()
        {
            var logger = new Logger(path);
            logger.MethodCallStart();
            logger.MethodCallFinish();

            var lines = File.ReadAllLines(path);
            Assert.EndsWith("[TRACE] Method start :" + nameof(MethodCallStartAndFinishNameTheCaller), lines[0]);
            Assert.EndsWith("[TRACE] Method finish :" + nameof(MethodCallStartAndFinishNameTheCaller), lines[1]);
        }
    }
}

/*
 * Attaches a log4net FileAppender writing Trilab_log.log in a fresh temporary folder to the root
 * logger of this assembly's repository, so LogFileCleanup finds the log folder from it. The test
 * creates rolled files with back-dated write times and checks which ones CleanUp deletes. Dispose
 * detaches and closes the appender before deleting the folder.
 */
using System;
using System.IO;
using log4net.Appender;
using log4net.Layout;
using log4net.Repository.Hierarchy;
using Xunit;

namespace BioAssemblyBot.Core.Tests
{
    /// <summary>Log clean-up by age in the folder of the log4net file appender that writes the log.</summary>
    public sealed class LogFileCleanupTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "logs-" + Guid.NewGuid().ToString("N"));
        private readonly FileAppender _appender;

        public LogFileCleanupTests()
        {
            Directory.CreateDirectory(_folder);
            _appender = new FileAppender { Name = "cleanup-test", File = Path.Combine(_folder, "Trilab_log.log"), Layout = new SimpleLayout() };
            // ActivateOptions opens the log file, so the live log exists while the clean-up runs.
            _appender.ActivateOptions();
            ((Hierarchy)log4net.LogManager.GetRepository(typeof(LogFileCleanupTests).Assembly)).Root.AddAppender(_appender);
        }

        public void Dispose()
        {
            ((Hierarchy)log4net.LogManager.GetRepository(typeof(LogFileCleanupTests).Assembly)).Root.RemoveAppender(_appender);
            // Closed before the folder is deleted, because the appender holds the log file open.
            _appender.Close();
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void RemovesRolledFilesOlderThanTheCutoffOnly()
        {
            string old = Path.Combine(_folder, "Trilab_log.log.1"), recent = Path.Combine(_folder, "Trilab_log.log.2"), other = Path.Combine(_folder, "Other.log.1");
            foreach (var f in new[] { old, recent, other })
                File.WriteAllText(f, "x");
            // The cutoff is 60 days back: old (61 days) is deleted, recent (written now) is kept,
            // and other (61 days) is kept because its name does not start with the given log name.
            File.SetLastWriteTime(old, DateTime.Now.AddDays(-61));
            File.SetLastWriteTime(other, DateTime.Now.AddDays(-61));

            new LogFileCleanup().CleanUp("Trilab_log.log", DateTime.Now.AddDays(-60));

            Assert.False(File.Exists(old));
            Assert.True(File.Exists(recent));
            Assert.True(File.Exists(other));
            // The live log file itself must survive the clean-up.
            Assert.True(File.Exists(_appender.File));
        }
    }
}

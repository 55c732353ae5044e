/*
 * Runs a low-priority thread, started by the constructor, that once a day passes two log file
 * names and a cutoff 60 days back to LogFileCleanup.CleanUp. Any failure is logged and the loop
 * carries on.
 */
using log4net.Appender;
using log4net.Repository.Hierarchy;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using log4net;

namespace BioAssemblyBot.Core.ResourceConsumption
{
   public sealed class Log4NetManager
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(Log4NetManager));

        private Thread thread;
        private bool isActive;
        private static int deleteLogsOlderThanDays = 60;

        public Log4NetManager()
        {
            isActive = false;

            thread = new Thread(Worker)
            {
                Name = "Log4Net File Cleanup",
                Priority = ThreadPriority.Lowest
            };
            thread.Start();
        }

        /// <summary>
        /// This is async void, so after the first await the loop continues on thread-pool threads
        /// rather than on the named thread. Exceptions are caught inside the loop, so none escape
        /// it.
        /// </summary>
        private async void Worker()
        {
            LogFileCleanup logFileCleanup = new LogFileCleanup();
            while (!isActive)
            {
                try
                {
                    Log.Info("Log cleanup started");
                    var deleteLogsOlderThan = DateTime.Now.AddDays(-deleteLogsOlderThanDays);
                    logFileCleanup.CleanUp("Trilab_log.log", deleteLogsOlderThan);
                    logFileCleanup.CleanUp("Trilab_Error.log", deleteLogsOlderThan);
                    Log.Info("Log cleanup completed");
                }
                catch (Exception ex)
                {
                    Log.Error($@"Error during log cleanup: {ex}");
                }

                await Task.Delay(24 * 60 * 60 * 1000);
            }
        }
    }
}

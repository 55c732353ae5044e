/*
 * Watches mappings that pair a consumer with the consumers whose activity should hold it back, and
 * pauses or resumes it as that activity starts and stops. SetMappingList stops any running worker
 * thread, installs the new list and starts a fresh background thread. The worker polls each
 * mapping. Only when a mapping's "any active" state changes does it call PauseResourceConsumption
 * or ResumeResourceConsumption, passing idle CPU percent and free memory in MB from performance
 * counters, or -1 where a counter could not be created.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using log4net;

namespace BioAssemblyBot.Core.ResourceConsumption
{
   public sealed class ResourceConsumptionManager : IResourceConsumptionManager
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(ResourceConsumptionManager));

        private IList<Tuple<IResourceConsumer, IList<IResourceConsumer>>> mappingsList;
        private Thread thread;
        private bool isActive;

        private readonly PerformanceCounter cpuCounter;
        private readonly PerformanceCounter ramCounter;

        /// <summary>
        /// Each counter is created separately; a failure is logged and leaves that counter null, so
        /// its getter returns -1.
        /// </summary>
        public ResourceConsumptionManager()
        {
            try
            {
                this.cpuCounter = new PerformanceCounter("Processor", "% Processor Time", "_Total");
            }
            catch (Exception ex)
            {
                this.cpuCounter = null;
                Log.Error("Error creating CPU counter: " + ex.Message, ex);
            }


            try
            {
                this.ramCounter = new PerformanceCounter("Memory", "Available MBytes");
            }
            catch (Exception ex)
            {
                this.ramCounter = null;
                Log.Error("Error creating RAM counter: " + ex.Message, ex);
            }
        }

        /// <inheritdoc />
        public void SetMappingList(IList<Tuple<IResourceConsumer, IList<IResourceConsumer>>> mappingsList)
        {
            // isActive acts as a stop flag here: setting it ends the worker loop. This then waits
            // up to 10 seconds, in 100 ms steps, for the thread to exit, and carries on with a
            // warning if it doesn't.
            if (thread != null)
            {
                isActive = true;

                var before = DateTime.Now;
                while (thread.IsAlive)
                {
                    if ((DateTime.Now - before).TotalMilliseconds > 10000)
                    {
                        Log.Warn($@"Could not terminate thread for ResourceConsumptionManager after {10000}ms.");
                        break;
                    }

                    Thread.Sleep(100);
                }
            }
            
            // The list is swapped and the flag cleared only after the old worker has stopped or
            // the wait has timed out.
            this.mappingsList = mappingsList;
            isActive = false;

            thread = new Thread(Worker)
            {
                Name = "ResourceConsumptionManager",
                IsBackground = true,
                Priority = ThreadPriority.Normal
            };
            thread.Start();
        }

        /// <summary>
        /// Returns idle rather than used CPU, as 100 minus processor time: 70 percent busy gives
        /// 30, which PauseResourceConsumption compares against 20. A rate counter's first NextValue
        /// reading is 0, so the first call reports 100.
        /// </summary>
        private float GetCpuUsage()
        {
            if (this.cpuCounter == null)
            {
                return -1f;
            }

            return 100 - this.cpuCounter.NextValue();
        }

        private float GetAvailableRam()
        {
            return this.ramCounter?.NextValue() ?? -1f;
        }

        private void Worker()
        {
            // One entry per mapping remembers the last state seen, all starting false, so a
            // mapping whose consumers are idle at start triggers no call.
            var activeConsumers = new List<bool>(mappingsList?.Count ?? 0);
            for (var i = 0; i < (mappingsList?.Count ?? 0); i++)
            {
                activeConsumers.Add(false);
            }

            while (!isActive)
            {
                var isAnyActive = false;

                if (mappingsList != null)
                {
                    var idx = 0;
                    foreach (var resumer in mappingsList)
                    {
                        var isCurrentlyActive = activeConsumers[idx];
                        var resourceConsumer = resumer.Item1;
                        // A mapping counts as active when any one of its listed consumers reports
                        // IsActive.
                        var anyConsumers = resumer.Item2.Any(x => x.IsActive());
                        // Acts only on changes: false to true pauses, true to false resumes, and
                        // an unchanged state makes no call.
                        if (isCurrentlyActive != anyConsumers)
                        {
                            var cpuUsage = GetCpuUsage();
                            var availableRam = GetAvailableRam();
                            if (anyConsumers)
                            {
                                Log.Info($@"Pausing ResourceConsumer due to other ResourceConsumers being active");

                                resourceConsumer?.PauseResourceConsumption(cpuUsage, availableRam);
                                isAnyActive = true;
                            }
                            else
                            {
                                Log.Info($@"Resuming ResourceConsumer");

                                resourceConsumer?.ResumeResourceConsumption(cpuUsage, availableRam);
                            }
                        }

                        activeConsumers[idx] = anyConsumers;

                        idx++;
                    }
                }

                // After any pause the next poll waits 5 seconds; otherwise it waits 250 ms.
                if (isAnyActive)
                {
                    Thread.Sleep(5000);
                }
                else
                {
                    Thread.Sleep(250);
                }
            }
        }
    }
}

/*
 * Watches storage bays for tools whose type the bay disallows, and raises StateChanged with the
 * list of offending pairs through Utilities.HandleBeginInvoke. Start either reports an empty list
 * at once or launches a background thread, first signalling any earlier thread to stop. The thread
 * rescans every 2 seconds and raises the event on its first scan and whenever a scan differs from
 * the one before.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using log4net;

namespace BioAssemblyBot.Core.Physical
{
    public sealed class ToolsInBaysManager : IToolsInBaysManager
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(ToolsInBaysManager));
        private Thread _bgThread;
        private volatile bool _bgThreadCancel;
        private readonly IPhysicalProvider _physical;
        private List<(StorageBay Bay, ToolType ToolType)> _previousState;
        public event EventHandler<ToolsInBaysEventArgs> StateChanged;

        public ToolsInBaysManager(IPhysicalProvider physical)
        {
            _physical = physical;
        }

        private List<StorageBay> AllStorageBaysWithTools()
        {
            return _physical.StorageBays.Where(bay => bay.ToolIdentified).ToList();
        }

        /// <summary>
        /// True when at least one bay reports an identified tool; Start uses this to decide whether
        /// to launch the thread.
        /// </summary>
        private bool AllBaysToolsIdIsKnown()
        {
            return AllStorageBaysWithTools().Any();
        }

        public void Start()
        {
            if (!AllBaysToolsIdIsKnown()) // Some bay tools are still unknown.
            {
                var disallowedToolsInBays = new List<(StorageBay Bay, ToolType ToolType)>();
                // With no identified tools, handlers receive an empty list, so StatusOk reads
                // true.
                Utilities.HandleBeginInvoke(StateChanged, new ToolsInBaysEventArgs(disallowedToolsInBays));
            }
            else
            {
                // The old thread is signalled through the volatile flag and given up to 4000 ms,
                // checked every 100 ms, to leave its loop. Its loop sleeps 2000 ms between scans,
                // so it usually exits within that time. If the timeout is reached, the new thread
                // starts anyway.
                if (_bgThread != null)
                {
                    _bgThreadCancel = true;
                    var startTime = DateTime.Now;
                    while (_bgThread.IsAlive)
                    {
                        if ((DateTime.Now - startTime).TotalMilliseconds > 4000)
                        {
                            _log.Warn($"Timed out waiting {4000} ms for tool in bay manager background thread.");
                            break;
                        }
                        Thread.Sleep(100);
                    }
                }
                _bgThreadCancel = false;
                _bgThread = new Thread(Action)
                {
                    Name = "BG Tools in bay manager",
                    IsBackground = true,
                    Priority = ThreadPriority.Normal
                };
                _bgThread.Start();
            }
        }

        private void Action()
        {
            while (!_bgThreadCancel)
            {
                var bays = AllStorageBaysWithTools();
                var updatedState = new List<(StorageBay Bay, ToolType ToolType)>();
                foreach (var bay in bays)
                {
                    // Only bays with an identified tool are scanned, and a bay whose CurrentTool
                    // is null adds nothing.
                    var tool = bay.CurrentTool();
                    if (tool != null)
                    {
                        var toolType = tool.ToolType;
                        if (bay.DisallowedToolTypes.Contains(toolType))
                        {
                            updatedState.Add((bay, toolType));
                        }
                    }
                }
                // SequenceEqual compares the tuples in order, so the same pairs arriving in a
                // different bay order count as a change and raise the event.
                if (_previousState == null || !updatedState.SequenceEqual(_previousState))
                {
                    Utilities.HandleBeginInvoke(StateChanged, new ToolsInBaysEventArgs(updatedState));
                }
                _previousState = updatedState;
                Thread.Sleep(2000);
            }
        }
    }
}

using log4net;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
namespace BioAssemblyBot.Core
{
    /// <summary>
    /// Contains the logic for maintaining a list of devices and current status
    /// </summary>
    public sealed class DeviceStatuses
    {
        /// <summary>
        /// Every access goes through myStatuses_lock.
        /// </summary>
        private readonly Dictionary<Device, Status> statuses = new Dictionary<Device, Status>();
        private readonly object myStatuses_lock = new object();
        private static readonly ILog _log = LogManager.GetLogger(typeof(DeviceStatuses));

        public DeviceStatuses()
        {
            lock (myStatuses_lock)
            {
                statuses[Device.RobotController] = new Status(Device.RobotController, State.Unknown);
                statuses[Device.Microcontroller] = new Status(Device.Microcontroller, State.Unknown);
                statuses[Device.Dispenser] = new Status(Device.Dispenser, State.Unknown);
                statuses[Device.BayToolLayout] = new Status(Device.BayToolLayout, State.Unknown);
            }
        }

        /// <summary>
        /// Throws KeyNotFoundException for a device not added in the constructor.
        /// </summary>
        public void SetState(Device device, State state, bool isSimulation = false)
        {
            lock (myStatuses_lock)
            {
                Status myStatus = statuses[device];

                // Handle the case when we just want to disable the device
                if (state == State.Disabled)
                {
                    // Disabling never logs; only the first disable replaces the stored status.
                    if (myStatus.State == State.Disabled)
                    {
                        // Already disabled, do not log.
                        return;
                    }

                    // Do not log. 
                    statuses[device] = new Status(device, state) { Updated = true };
                    return;
                }

                // Running and Anomaly both count as running. An entry not yet Updated logs on its
                // first state: "running" or "not running".
                bool startedRunning = (!myStatus.Updated || (myStatus.State != State.Running && myStatus.State != State.Anomaly))
                    && (state == State.Running || state == State.Anomaly);
                // Because Updated is still false after an Unknown state, each further Unknown also
                // logs "not running".
                bool stoppedRunning = (!myStatus.Updated || myStatus.State == State.Running || myStatus.State == State.Anomaly)
                    && (state != State.Running && state != State.Anomaly);

                // Log the first time a status is set, and whenever the device starts or stops running.
                if (startedRunning || stoppedRunning)
                {
                    // Uses the enum member's Description attribute for the log text, falling back
                    // to "Device".
                    var attribs = typeof(Device).GetMember(device.ToString())[0].GetCustomAttributes(typeof(DescriptionAttribute), false);
                    string device_name = attribs.Any() ? ((DescriptionAttribute)attribs[0]).Description : "Device";

                    if (isSimulation)
                    {
                        device_name = "Simulation: " + device_name;
                    }

                    if (startedRunning)
                    {
                        string message = device_name + " running";
                        _log.Info(message);
                        EventLog.AddEvent(new BabEvent(message, BabEvent.SeverityLevel.Normal, DateTime.Now));
                    }
                    else
                    {
                        string message = device_name + " not running";
                        _log.Info(message);
                        // Stopping is logged at Error severity, starting at Normal.
                        EventLog.AddEvent(new BabEvent(message, BabEvent.SeverityLevel.Error, DateTime.Now));
                    }
                }

                // Unknown is returned early, so the entry keeps Updated false and its prior state.
                if (state == State.Unknown)
                {
                    // Do not persist unknown states.
                    return;
                }

                // At this point, we know the state changed.
                statuses[device] = new Status(device, state) { Updated = true };

            }
        }

        public State GetState(Device device)
        {
            lock (myStatuses_lock)
            {
                return statuses[device].State;
            }
        }

        /// <summary>
        /// Overall status: Faulted when any non software-controlled device is Faulted or Unknown,
        /// otherwise the largest State among those devices.
        /// </summary>
        public Status BioAssemblyBotStatus
        {
            get
            {
                lock (myStatuses_lock)
                {
                    State s = State.Faulted; // Default if no services are present.

                    // A Device key matches a SoftwareControlledDevice member with the same name.
                    if (statuses.Any(kvp => (kvp.Value.State == State.Faulted || kvp.Value.State == State.Unknown) &&
                                                !Enum.IsDefined(typeof(SoftwareControlledDevice), kvp.Key.ToString()))) // Only leave faulted or unknown if its a simulated device
                    {
                        return new Status(Device.BioAssemblyBotGeneral, State.Faulted);
                    }

                    // Max relies on the numeric order of State values; it throws if every device
                    // is software-controlled.
                    s = statuses.Where(kvp => !Enum.IsDefined(typeof(SoftwareControlledDevice), kvp.Key.ToString()))
                       .Max(kvp => kvp.Value.State); // Skip devices that are always in software control.



                    return new Status(Device.BioAssemblyBotGeneral, s);
                }
            }
        }

        [Obsolete]
        public List<Status> GetAllStatuses()
        {
            lock (myStatuses_lock)
            {
                return statuses.Values.ToList();
            }
        }

    }
}

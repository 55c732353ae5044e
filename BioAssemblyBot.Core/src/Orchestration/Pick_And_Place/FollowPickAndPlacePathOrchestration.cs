/*
 * Runs one named pick-and-place path on the robot. Execute blocks on FollowPickAndPlacePath, which
 * downloads every path from the pick-and-place service, selects the one whose name matches,
 * optionally stamps a microplate identifier onto microplate waypoints, and hands the path to
 * ExecutePathAsync. ExecutePathAsync walks the waypoints in sequence order and recurses into
 * sub-paths for RunPath. It moves the arm through MoveToWayPoint, drives the gripper through the
 * motor controller client, and keeps the station bookkeeping in step with each physical pick or
 * place. The LastKnown fields hold the last commanded pose and must be seeded from the robot
 * before the first move, then re-read after any motion not issued by MoveToWayPoint, such as flips
 * and safety moves. A shared cancellation source, tripped when the print state becomes Finishing,
 * is passed to every gripper call.
 */
using CALBETOR.Core.Geometry;
using CALBETOR.PickAndPlace;
using BioAssemblyBot.ComputerVision;
using BioAssemblyBot.Core.Containers;
using BioAssemblyBot.Core.GantryController;
using BioAssemblyBot.Core.ImagerController;
using BioAssemblyBot.Core.IncubatorController;
using BioAssemblyBot.Core.BioStorageBotController;
using BioAssemblyBot.Core.MicroscopeController;
using BioAssemblyBot.Core.Provider;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Physical.Robots;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BioAssemblyBot.Core.Orchestration.Components;
using System.ComponentModel;

namespace BioAssemblyBot.Core.Orchestration.Pick_And_Place
{
    public sealed partial class FollowPickAndPlacePathOrchestration : PrintStateOrchestration
    {
        /// <summary>
        /// Set to false by SetPickAndPlaceToolReconnected at the end of Execute, and to true only
        /// through SetPickAndPlaceToolDisconnected; the private setter leaves outside code able
        /// only to read it.
        /// </summary>
        public bool IsPickAndPlaceToolDisconnected { get; private set; }

        /// <summary>
        /// Raised by SetPickAndPlaceToolDisconnected after the flag is set to true, so a handler
        /// reading IsPickAndPlaceToolDisconnected already sees the new value.
        /// </summary>
        public EventHandler<EventArgs> PickAndPlaceToolDisconnected;

        /// <summary>
        /// Raised by SetPickAndPlaceToolReconnected, which Execute calls when it finishes, whether
        /// the path completed or its exception was caught.
        /// </summary>
        public EventHandler<EventArgs> PickAndPlaceToolReconnected;

        /// <summary>
        /// Only writes the flag; the Disconnected and Reconnected wrappers pair it with raising the
        /// matching event, so callers that need subscribers notified must go through those
        /// wrappers.
        /// </summary>
        private void SetPickAndPlaceToolStatus(bool isDisconnected)
        {
            IsPickAndPlaceToolDisconnected = isDisconnected;
        }

        #region Execution control

        /// <summary>
        /// Gantry identifier passed to every gantry controller call made while moving to safety on
        /// SeriesQuaviDexLinkLayoutA.
        /// </summary>
        private const string GantryName = "Gantry";

        //Misc class properties
        private readonly int MotorEnablingDelay;
        /// <summary>
        /// Distance in millimetres used twice: MoveGripperAsync treats a move as done once the
        /// gripper is within it of the target, and CloseGripperAsync treats a stop within it of
        /// ForceDetectionPosition as no microplate.
        /// </summary>
        private readonly double ForceDetectionTolerance;
        private readonly log4net.ILog Logger;

        //Robot Properties
        private readonly string RobotName;
        /// <summary>
        /// Matched exactly against the downloaded path names by IsExpectedPath, and repeated in
        /// every waypoint log line and step description.
        /// </summary>
        private readonly string PathName;
        /// <summary>
        /// When non-empty, replaces the microplate identifier on every microplate push and pop
        /// waypoint of all downloaded paths before execution starts.
        /// </summary>
        private readonly string MicroplateName;
        /// <summary>
        /// Passed as the first argument of every motor controller call.
        /// </summary>
        private readonly string GripperControllerAddress;
        /// <summary>
        /// Passed as the second argument of every motor controller call; its value comes from the
        /// calibration's PickAndPlaceAxisNumber.
        /// </summary>
        private readonly int GripperControllerTimeout;
        /// <summary>
        /// Client for the motor controller service, built in the constructor only when the
        /// calibration address parses into a host and a port; all gripper motion goes through it.
        /// </summary>
        private readonly MotorController.MotorControllerClient GripperController;

        /// <summary>
        /// Receives the inner exception message when the path fails inside the awaited task, and is
        /// handed to the flip-arm orchestration.
        /// </summary>
        private readonly IEventSender EventProcessor;
        /// <summary>
        /// Copied to Robot.PowerHigh before every waypoint move and before every move to safety.
        /// </summary>
        private readonly bool EnabledPowerHigh;
        /// <summary>
        /// Milliseconds MoveGripperAsync allows, from issuing the move until the gripper settles
        /// within tolerance; it is used only there.
        /// </summary>
        private readonly int GripperMoveTimeout;
        /// <summary>
        /// Inclusive lower bound on SequenceIndex for the root path's waypoints; null means no
        /// lower bound. Sub-paths run through RunPath ignore it.
        /// </summary>
        private readonly int? StartSequenceIndex;
        /// <summary>
        /// Inclusive upper bound on SequenceIndex for the root path's waypoints; null means no
        /// upper bound. Sub-paths ignore it.
        /// </summary>
        private readonly int? EndSequenceIndex;
        /// <summary>
        /// Motor run current for ordinary gripper moves, for opening and homing, and for the final
        /// squeeze after a microplate is detected.
        /// </summary>
        private readonly double GripperRunCurrent;
        /// <summary>
        /// Run current used while CloseGripperAsync probes toward ForceDetectionPosition; where
        /// that probe stops decides whether a plate is present.
        /// </summary>
        private readonly double ForceDetectionRunCurrent;
        /// <summary>
        /// Target CloseGripperAsync drives toward while probing; reaching it within tolerance is
        /// reported as no microplate detected.
        /// </summary>
        private readonly double ForceDetectionPosition;
        /// <summary>
        /// Supplies the model series, the robot kind, the microplate types and the station state
        /// that push and pop keep up to date.
        /// </summary>
        private readonly IPhysicalProvider PhysicalProvider;
        /// <summary>
        /// Each of these controllers may be null; ExecutePathAsync asks only non-null ones whether
        /// to stop, and imager door actions throw when Imager is null.
        /// </summary>
        private readonly IBioStorageBotController BioStorageBot;
        private readonly IGantryController Gantry;
        private readonly IImagerController Imager;
        private readonly IIncubatorController Incubator;
        private readonly IMicroscopeController Microscope;
        /// <summary>
        /// Added to the full-stack height to get the safe Z on Series400 and Series500 stations.
        /// </summary>
        private readonly float MicroplateClearanceHeight;
        /// <summary>
        /// Its token goes to every motor controller call; OnRobotPropertyChanged cancels it when
        /// the print state becomes Finishing, which is how that request reaches the gripper calls.
        /// </summary>
        private readonly CancellationTokenSource source;

        //Last commanded robot state
        private SixAxisPoint LastKnownPoint;
        /// <summary>
        /// Tool orientation (U, V, W) last commanded or read back; MoveToWayPoint rotates only when
        /// a waypoint's orientation differs from it.
        /// </summary>
        private Point3d LastKnownToolOrientationPoint;
        /// <summary>
        /// Arm configuration, assigned only when the path starts; MoveToWayPoint forces a move
        /// whenever the requested arm differs from it.
        /// </summary>
        private RobotPartArm LastKnownToolOrientationPointArm;

        /// <summary>
        /// Follows the pick and place path named <paramref name="pathName"/>, downloaded from the
        /// pick and place service the calibration names; the gripper is the motor the calibration
        /// names on the motor controller service.
        /// </summary>
        public FollowPickAndPlacePathOrchestration(
            IRobotProvider robot,
            IPhysicalProvider physical,
            IBioStorageBotController bioStorageBotController,
            IGantryController gantryController,
            IImagerController imagerController,
            IIncubatorController incubatorController,
            IMicroscopeController microscopeController,
            IEventSender eventSender,
            string pathName,
            bool useHighPower,
            string microplateIdentifier = null,
            int? startSequenceIndex = null,
            int? endSequenceIndex = null)
            : base(robot, "Follow Pick And Place Path")
        {
            // Calibration values are copied into readonly fields once here and hold for the whole
            // run; OpenGripperAsync and DownloadPathsAsync still read the calibration at call
            // time.
            var calibration = ReadOnlyCalibration.MechanicalPickAndPlace;
            Logger = LogManager.GetLogger(typeof(FollowPickAndPlacePathOrchestration));
            PhysicalProvider = physical;
            BioStorageBot = bioStorageBotController;
            Gantry = gantryController;
            Imager = imagerController;
            Incubator = incubatorController;
            Microscope = microscopeController;
            EventProcessor = eventSender;
            PathName = pathName;
            EnabledPowerHigh = useHighPower;
            MicroplateName = microplateIdentifier;
            StartSequenceIndex = startSequenceIndex;
            EndSequenceIndex = endSequenceIndex;

            // DownloadPathsAsync parses this service address into host and port, so it must have
            // the form host:port.
            RobotName = calibration.PickAndPlaceServiceAddress;
            GripperControllerAddress = calibration.PickAndPlaceDeviceIdentifier;
            GripperControllerTimeout = calibration.PickAndPlaceAxisNumber;
            // The client is created only if the address splits into a host and a port; TryParse's
            // outputs feed the constructor directly.
            if (BioAssemblyBot.Core.Converters.ServiceAddress.TryParse(calibration.MotorControllerServiceAddress, out string motorHost, out int motorPort))
            {
                GripperController = new MotorController.MotorControllerClient(motorHost, motorPort);
            }

            // MotorEnablingDelay is the poll interval, in milliseconds, for every gripper busy and
            // position loop.
            MotorEnablingDelay = calibration.CheckGripperPositionFrequency;
            GripperMoveTimeout = calibration.GripperStallTimeout;
            ForceDetectionTolerance = calibration.GripperPositionTolerance;
            GripperRunCurrent = calibration.MotorRunCurrent;
            ForceDetectionRunCurrent = calibration.MotorRunCurrentAutoSensing;
            ForceDetectionPosition = calibration.MaximumGripPosition;
            // One cancellation source serves the whole lifetime of this instance; once a Finishing
            // print state cancels it, it stays cancelled.
            source = new CancellationTokenSource();
        }

        /// <summary>
        /// <inheritdoc />
        /// </summary>
        public override void Execute()
        {
            Task task = null;
            try
            {
                // Calibration is the print state during the run; the check after the try block
                // accepts it, or Finishing, before returning the robot to Ready.
                Robot.PrintState = PrintStates.Calibration;

                // Subscribed before the task starts so that a switch to Finishing during the run
                // cancels the gripper calls; the finally block unsubscribes on both success and
                // failure.
                Robot.PropertyChanged += OnRobotPropertyChanged;

                // Wait blocks this thread until the async path ends, and wraps any exception
                // thrown inside it in an AggregateException.
                task = FollowPickAndPlacePath();
                task.Wait();
            }
            catch (Exception ex)
            {
                Logger.Error("Error exexcuting pick and place orchestration.", ex);
                FireOnExceptionThrown(new OrchestrationException(this, ex.Message));
                // Faulted replaces whatever status FollowPickAndPlacePath had set, including
                // Executing.
                Status = OrchestratalStatus.Faulted;

                //Also send it to the event server since it's a critical error
                var ae = ex as AggregateException;
                // Only exceptions coming out of task.Wait are AggregateExceptions, so failures
                // before the task starts, such as setting the print state, are logged and reported
                // but not sent to the event server.
                if (ae != null)
                {
                    // The first inner exception is the one thrown by the path; a missing inner
                    // exception is reported as unknown.
                    string errmsg = ae.InnerException?.Message ?? "unknown";
                    EventProcessor.SendEvent(errmsg, BabEvent.SeverityLevel.Error);
                }
            }
            finally
            {
                // remember to unsubscribe event handler
                Robot.PropertyChanged -= OnRobotPropertyChanged;
            }

            // Runs after success and failure alike, clearing the step text left by the last
            // waypoint.
            Robot.StepDescription = string.Empty;
            // Any other state means something else changed the print state during the run, so it
            // is left as it is and only logged.
            if (Robot.PrintState == PrintStates.Calibration || Robot.PrintState == PrintStates.Finishing)
            {
                Robot.PrintState = PrintStates.Ready;
            }
            else
            {
                Logger.Warn($"Unexpected print state '{Robot.PrintState}'. Expected state should be '{PrintStates.Calibration}' or '{PrintStates.Finishing}'.");
            }
            // Reports the tool as connected and raises PickAndPlaceToolReconnected at the end of
            // each run, whether it succeeded or faulted.
            SetPickAndPlaceToolReconnected();
        }


        // This method will execute on a sepearate asynchornous thread
        private async Task FollowPickAndPlacePath()
        {
            // Execute replaces this with Faulted if anything throws; Finished is set only after
            // the whole path returns.
            Status = OrchestratalStatus.Executing;
            Logger.Info("FollowPickAndPlacePathOrchestration.FollowPickAndPlacePath Begin");

            Robot.StepDescription = $"Starting pick and place path.";

            // The busy result is discarded. The call contacts the gripper controller first, so if
            // it throws, the run faults before any path is downloaded or the arm moves.
            await GripperController.GetIsBusyAsync(GripperControllerAddress, GripperControllerTimeout, source.Token);

            Robot.StepDescription = $"Executing pick and place path {PathName}.";
            // RobotName holds the pick-and-place service address. Every path is downloaded so that
            // RunPath waypoints can find their sub-paths by name.
            var results = await this.DownloadPathsAsync(RobotName);
            // If several paths share the name, the first downloaded match wins.
            var path = results.FirstOrDefault(p => IsExpectedPath(p));

            if (path == null)
                throw new KeyNotFoundException($"Could not find a pick and place path named {PathName}");

            // The override applies to the waypoints of every downloaded path, not only the
            // selected one, so sub-paths reached through RunPath use the same identifier; the
            // waypoint objects are changed in place.
            if (!string.IsNullOrEmpty(MicroplateName))
            {
                this.Logger.Info($"Setting recipe microplate idenfitier from '{path.Name}' to '{MicroplateName}'");

                foreach (var wp in results.SelectMany(r => r.WayPoints))
                {
                    switch (wp.Action)
                    {
                        case PickAndPlaceAction.PopMicroplateFromStation:
                        case PickAndPlaceAction.PushMicroplateToStation:
                        case PickAndPlaceAction.PushMicroplateFromRecipe:
                        case PickAndPlaceAction.PopMicroplateFromRecipe:
                        case PickAndPlaceAction.PushMicroplateFromStationGroup:
                        case PickAndPlaceAction.PopMicroplateFromStationGroup:
                            wp.MicroplateIdentifier = MicroplateName;
                            break;
                    }
                }
            }
            else
            {
                this.Logger.Info($"Preserving recipe microplate identifier '{path.Name}'");
            }

            // Readies the robot and turns collision detection on; it stays on while the waypoints
            // run and is switched off after ExecutePathAsync returns.
            this.Robot.PrepareToMove();
            this.Robot.SetCollisionDetection(true);

            // The real position seeds the LastKnown fields, so the first waypoint is compared
            // against where the arm actually is, not against a default point.
            var robotPoint = this.Robot.GetFullPositionAsSixAxisPoint(1);
            this.Logger.Info($"Starting pick and place from {robotPoint}.");

            this.LastKnownPoint = robotPoint;
            // U, V and W become the orientation point's X, Y and Z, the same form MoveToWayPoint
            // builds from a waypoint.
            this.LastKnownToolOrientationPoint = new CALBETOR.Core.Geometry.Point3d(robotPoint.UVW.U, robotPoint.UVW.V, robotPoint.UVW.W);
            this.LastKnownToolOrientationPointArm = robotPoint.Arm;

            // A null current path marks the root call, which is the one that applies the start and
            // end sequence filters.
            await ExecutePathAsync(path, null, results);

            this.Robot.SetCollisionDetection(false);

            //the path has been executed successfully!
            Status = OrchestratalStatus.Finished;
        }

        #endregion Execution control

        #region Orchestration workflow


        /// <summary>
        /// Exact, case-sensitive comparison of the names.
        /// </summary>
        private bool IsExpectedPath(PickAndPlacePath path) 
        {
            return path.Name == PathName;
        }

        /// <summary>
        /// Called only when StartSequenceIndex has a value, because ExecutePathAsync checks
        /// HasValue before filtering.
        /// </summary>
        private bool IsAtOrAfterStartIndex(PickAndPlaceWayPoint wayPoint)
        {
            return wayPoint.SequenceIndex >= StartSequenceIndex.Value;
        }

        /// <summary>
        /// Called only when EndSequenceIndex has a value, because ExecutePathAsync checks HasValue
        /// before filtering.
        /// </summary>
        private bool IsAtOrBeforeEndIndex(PickAndPlaceWayPoint wayPoint)
        {
            return wayPoint.SequenceIndex <= EndSequenceIndex.Value;
        }

        /// <summary>
        /// Runs the waypoints of one path in SequenceIndex order and recurses for RunPath, passing
        /// the root path and the full download along so nested sub-paths can also be found. Only
        /// the root call (currentPath null) applies the start and end filters; sub-paths run every
        /// waypoint.
        /// </summary>
        private async Task ExecutePathAsync(PickAndPlacePath rootPath, PickAndPlacePath currentPath, IList<PickAndPlacePath> allPaths)
        {
            // Each call, whether for the root or a sub-path, asks every available controller once
            // whether to stop, and a null controller counts as no request; the check is not
            // repeated between waypoints of the same path.
            if (BioStorageBot?.ShouldStopPickAndPlaceWorkflow() ?? false)
                throw new Exception("The bio storage module requested to stop the pick and place workflow.");
            if (Gantry?.ShouldStopPickAndPlaceWorkflow() ?? false)
                throw new Exception("The gantry requested to stop the pick and place workflow.");
            if (Imager?.ShouldStopPickAndPlaceWorkflow() ?? false)
                throw new Exception("The imager requested to stop the pick and place workflow.");
            if (Incubator?.ShouldStopPickAndPlaceWorkflow() ?? false)
                throw new Exception("The incubator requested to stop the pick and place workflow.");

            IEnumerable<PickAndPlaceWayPoint> wayPoints;
            if (currentPath == null)
            {
                // Filtering is inclusive: start 3 and end 5 over indices 1 to 7 keep 3, 4 and 5.
                wayPoints = rootPath.WayPoints.OrderBy(wp => wp.SequenceIndex).ToArray();
                if (StartSequenceIndex.HasValue)
                    wayPoints = wayPoints.Where(IsAtOrAfterStartIndex).ToArray();
                if (EndSequenceIndex.HasValue)
                    wayPoints = wayPoints.Where(IsAtOrBeforeEndIndex).ToArray();
                // From here on currentPath is not null, which the torque code below relies on.
                currentPath = rootPath;
            }
            else
            {
                wayPoints = currentPath.WayPoints;
            }

            // Stays empty unless the robot is a jointed arm; in that case it is filled with the
            // limits in force before this path.
            var originalTorqueLimits = new List<int>();
            var jointedArmRobot = PhysicalProvider.Robot as JointedArmRobot;
            if (jointedArmRobot != null)
            {
                // Reads the limits active now, which for a sub-path are its parent's, so restoring
                // them at the end gives the parent its own limits back.
                Robot.GetTorqueLimits(true, out originalTorqueLimits);
                // Path limits are applied only if at least one entry is positive; a list that is
                // empty or has no positive entry keeps the current limits.
                if (currentPath.TorqueLimits != null && currentPath.TorqueLimits.Count > 0 && currentPath.TorqueLimits.Any(limit => limit > 0))
                {
                    var torqueLimits = new List<int>();
                    // Builds one value per joint: a positive path entry capped at 100, otherwise
                    // 100. For example, entries [50, 0, 120] on a four-joint arm give [50, 100,
                    // 100, 100].
                    for (int joint = 0; joint < jointedArmRobot.NumberOfJoints; joint++)
                    {
                        if (currentPath.TorqueLimits.Count > joint && currentPath.TorqueLimits[joint] > 0)
                            torqueLimits.Add(Math.Min((int)currentPath.TorqueLimits[joint], 100));
                        else
                            torqueLimits.Add(100);
                    }

                    Logger.Info("Setting path torque limits: " + string.Join(", ", torqueLimits));
                    Robot.SetTorqueLimits(true, torqueLimits);
                    // The torque-limit stop is enabled exactly for joints limited below 100; in
                    // the example above, only the first joint.
                    Robot.SetTorqueLimitStop(torqueLimits.Select(limit => limit < 100).ToList());
                }

                List<int> currentTorqueLimits;
                // Read back and logged so the log shows the limits the robot reports after any
                // change.
                Robot.GetTorqueLimits(true, out currentTorqueLimits);
                Logger.Info("Current torque limits: " + string.Join(", ", currentTorqueLimits));
            }

            // Re-sorting covers sub-paths, whose waypoints arrive unsorted; equal SequenceIndex
            // values keep their downloaded order because OrderBy is stable.
            var orderedWayPoints = wayPoints.OrderBy(wp => wp.SequenceIndex).ToArray();
            for (int index = 0; index < orderedWayPoints.Length; index++)
            {
                var wayPoint = orderedWayPoints[index];
                // A Move is blended into the next one only when the next waypoint is also a Move;
                // the last waypoint and every non-Move action, push and pop included, pass false.
                bool continuousPath = false;
                if (index < orderedWayPoints.Length - 1)
                {
                    var nextWayPoint = orderedWayPoints[index + 1];
                    if (wayPoint.Action == PickAndPlaceAction.Move && nextWayPoint.Action == PickAndPlaceAction.Move)
                        continuousPath = true;
                }

                if (string.IsNullOrWhiteSpace(wayPoint.MicroplateIdentifier))
                    Logger.Info($"Path '{PathName}', waypoint '{wayPoint.Name}': action {wayPoint.Action}.");
                else
                    Logger.Info($"Path '{PathName}', waypoint '{wayPoint.Name}': action {wayPoint.Action} with microplate '{wayPoint.MicroplateIdentifier}'.");

                Robot.StepDescription = $"Executing pick and place path {PathName} waypoint {wayPoint.Name}";

                switch (wayPoint.Action)
                {
                    case PickAndPlaceAction.None:
                        break;

                    // The sub-path is looked up by the waypoint's name among all downloaded paths,
                    // and the first match runs.
                    case PickAndPlaceAction.RunPath:
                        {
                            var subPath = allPaths.FirstOrDefault(p => p.Name == wayPoint.Name);
                            if (subPath == null)
                                throw new InvalidOperationException($"Could not find the path '{wayPoint.Name}' for the action {wayPoint.Action}.");
                            await ExecutePathAsync(rootPath, subPath, allPaths);
                            break;
                        }

                    case PickAndPlaceAction.OpenGripper:
                        await OpenGripperAsync();
                        break;

                    case PickAndPlaceAction.MoveGripper:
                        await MoveGripperAsync(wayPoint);
                        break;

                    case PickAndPlaceAction.CloseGripper:
                        await CloseGripperAsync(wayPoint);
                        break;

                    case PickAndPlaceAction.Move:
                        MoveToWayPoint(wayPoint, continuousPath);
                        break;

                    case PickAndPlaceAction.MoveToSafety:
                        MoveRobotToSafety(wayPoint);
                        break;

                    // Without an identifier, a station of that name holding plates is used. With
                    // an identifier, the station is whichever one holds that plate, found
                    // regardless of MicroplateStationName, and any plates stacked above it are
                    // moved away first.
                    case PickAndPlaceAction.PopMicroplateFromStation:
                        {
                            MicroplateStation station;
                            if (string.IsNullOrEmpty(wayPoint.MicroplateIdentifier))
                            {
                                station = PhysicalProvider.GetMicroplateStationWithMicroplates(wayPoint.MicroplateStationName);
                                if (station == null)
                                    throw new Exception($"Unable to pop microplate from station {wayPoint.MicroplateStationName}, the station has no microplates.");
                            }
                            else
                            {
                                List<string> microplatesAbove;
                                station = PhysicalProvider.GetMicroplateStationWithSpecificMicroplate(wayPoint.MicroplateIdentifier, out microplatesAbove);
                                if (station == null)
                                {
                                    LogMicroplateStations();
                                    throw new Exception($"Unable to pop microplate from station {wayPoint.MicroplateStationName}, no station holds the microplate {wayPoint.MicroplateIdentifier}");
                                }

                                // Plates above the wanted one are relocated within the station's
                                // group so the wanted plate is on top before popping.
                                if (!await TryMoveMicroplatesAboveAsync(microplatesAbove, station, wayPoint, continuousPath))
                                    throw new Exception($"Could not clear the microplates in station {wayPoint.MicroplateStationName} above the microplate {wayPoint.MicroplateIdentifier}");
                            }

                            await PopMicroplateAsync(wayPoint, station, continuousPath);
                            break;
                        }

                    // Bookkeeping only: records a plate in the station without moving the robot,
                    // and fails if the station refuses it.
                    case PickAndPlaceAction.PushMicroplateFromRecipe:
                        {
                            if (string.IsNullOrEmpty(wayPoint.MicroplateIdentifier))
                                throw new Exception("A microplate identifier is required to add a microplate to a station.");

                            var station = PhysicalProvider.GetMicroplateStation(wayPoint.MicroplateStationName);
                            if (station == null)
                                throw new Exception($"Unable to add microplate {wayPoint.MicroplateIdentifier} to station {wayPoint.MicroplateStationName}, the station could not be found.");

                            Logger.Info($"Microplate station {wayPoint.MicroplateStationName}: adding microplate.");
                            if (!station.PushMicroplate(wayPoint.MicroplateIdentifier))
                            {
                                Logger.Error($"Microplate station {wayPoint.MicroplateStationName}: failed to add microplate.");
                                throw new Exception($"Could not add microplate {wayPoint.MicroplateIdentifier} to station {wayPoint.MicroplateStationName}.{Environment.NewLine}{Environment.NewLine}Check that the station has room for another microplate.");
                            }
                            Logger.Info($"Microplate station {wayPoint.MicroplateStationName}: microplate added.");
                            break;
                        }

                    // Gets a station of the given name that has room, then physically places the
                    // held plate there.
                    case PickAndPlaceAction.PushMicroplateToStation:
                        {
                            var station = PhysicalProvider.GetMicroplateStationWithRoom(wayPoint.MicroplateStationName);
                            if (station == null)
                                throw new Exception($"Unable to push microplate to station {wayPoint.MicroplateStationName}, the station has no room.");

                            await PushMicroplateAsync(wayPoint, station, continuousPath);
                            break;
                        }

                    // Bookkeeping only: removes the top plate record without moving the robot; an
                    // already empty station is logged, not treated as an error.
                    case PickAndPlaceAction.PopMicroplateFromRecipe:
                        {
                            var station = PhysicalProvider.GetMicroplateStation(wayPoint.MicroplateStationName);
                            if (station == null)
                                throw new Exception($"Unable to remove a microplate from station {wayPoint.MicroplateStationName}, the station could not be found.");

                            Logger.Info($"Removing microplate from station {wayPoint.MicroplateStationName}: removing microplate.");
                            string removedMicroplate;
                            if (!station.PopMicroplate(out removedMicroplate))
                                Logger.Info($"Removing microplate from station {wayPoint.MicroplateStationName}: the station was already empty.");
                            break;
                        }

                    // Same as popping from a station, except that the search without an identifier
                    // is limited to the named group; with an identifier the station comes from the
                    // same global search used for a single station.
                    case PickAndPlaceAction.PopMicroplateFromStationGroup:
                        {
                            var group = PhysicalProvider.MicroplateStationGroups.FirstOrDefault(g => g.Name == wayPoint.MicroplateStationGroupName);
                            if (group == null)
                                throw new Exception($"Unable to pop microplate from station group {wayPoint.MicroplateStationGroupName}, the group could not be found.");

                            MicroplateStation station;
                            if (string.IsNullOrEmpty(wayPoint.MicroplateIdentifier))
                            {
                                station = PhysicalProvider.GetMicroplateStationWithMicroplates(group);
                                if (station == null)
                                {
                                    LogMicroplateStationGroups();
                                    LogMicroplateStations();
                                    throw new Exception($"Unable to pop microplate from station group {wayPoint.MicroplateStationGroupName}, no station in the group has microplates.");
                                }
                            }
                            else
                            {
                                List<string> microplatesAbove;
                                station = PhysicalProvider.GetMicroplateStationWithSpecificMicroplate(wayPoint.MicroplateIdentifier, out microplatesAbove);
                                if (station == null)
                                {
                                    LogMicroplateStationGroups();
                                    LogMicroplateStations();
                                    throw new Exception($"Unable to pop microplate from station group {wayPoint.MicroplateStationGroupName}, no station holds the microplate {wayPoint.MicroplateIdentifier}");
                                }

                                if (!await TryMoveMicroplatesAboveAsync(microplatesAbove, station, wayPoint, continuousPath))
                                    throw new Exception($"Could not clear the microplates in station {wayPoint.MicroplateStationName} of the group above the microplate {wayPoint.MicroplateIdentifier}");
                            }

                            await PopMicroplateAsync(wayPoint, station, continuousPath);
                            break;
                        }

                    // Pushes into a station with room, chosen by the provider from the named
                    // group.
                    case PickAndPlaceAction.PushMicroplateFromStationGroup:
                        {
                            var group = PhysicalProvider.MicroplateStationGroups.FirstOrDefault(g => g.Name == wayPoint.MicroplateStationGroupName);
                            if (group == null)
                                throw new Exception($"Unable to push microplate to station group {wayPoint.MicroplateStationGroupName}, the group could not be found.");

                            var station = PhysicalProvider.GetMicroplateStationWithRoom(group);
                            if (station == null)
                                throw new Exception($"Unable to push microplate to station group {wayPoint.MicroplateStationGroupName}, no station in the group has room.");

                            await PushMicroplateAsync(wayPoint, station, continuousPath);
                            break;
                        }

                    // Resets the station records through the provider; the robot does not move.
                    case PickAndPlaceAction.ResetMicroplateStations:
                        PhysicalProvider.ResetMicroplateStations();
                        break;

                    // Imager door actions need an imager controller and throw if the door call
                    // reports failure.
                    case PickAndPlaceAction.OpenImagerDoor:
                        if (Imager == null)
                            throw new Exception($"Cannot open the imager door, no imager is available for path {PathName}.");
                        if (!Imager.OpenDoor(wayPoint.ImagerName))
                            throw new Exception($"Failed to open the door of imager {wayPoint.ImagerName} in path {PathName}.");
                        break;

                    case PickAndPlaceAction.CloseImagerDoor:
                        if (Imager == null)
                            throw new Exception($"Cannot close the imager door, no imager is available for path {PathName}.");
                        if (!Imager.CloseDoor(wayPoint.ImagerName))
                            throw new Exception($"Failed to close the door of imager {wayPoint.ImagerName} in path {PathName}.");
                        break;

                    case PickAndPlaceAction.FlipArm:
                        {
                            // Arm flipping exists only on SeriesQuaviDexLinkLayoutB.
                            if (PhysicalProvider.ModelSeries != ModelSeries.SeriesQuaviDexLinkLayoutB)
                                throw new NotSupportedException($"Flipping the arm is not supported on model series {PhysicalProvider.ModelSeries}." + " Remove the flip action from the path.");

                            // The current arm is passed to the flip orchestration, which a new
                            // Conductor runs to completion before this path continues.
                            var currentPoint = Robot.GetFullPositionAsSixAxisPoint(1);
                            OrchestratalToken flipToken = OrchestrationFactory.CreateMoveToAndFlipArmOrchestration(Robot, EventProcessor, PhysicalProvider, currentPoint.Arm);
                            new Conductor().Process(flipToken);
                            if (flipToken.Result != OrchestratalStatus.Finished)
                                throw new Exception($"Flipping the arm failed: {string.Join(" ", flipToken.FailureReasons.Select(r => r.Message))}");

                            // The flip moved the arm outside MoveToWayPoint, so the last known
                            // pose and orientation are re-read from the robot.
                            var flippedPoint = Robot.GetFullPositionAsSixAxisPoint(1);
                            Logger.Info($"Arm flipped, robot is now at {flippedPoint}.");
                            LastKnownPoint = flippedPoint;
                            LastKnownToolOrientationPoint = new Point3d(flippedPoint.UVW.U, flippedPoint.UVW.V, flippedPoint.UVW.W);
                            break;
                        }

                    // An action without a case fails the whole path instead of being skipped.
                    default:
                        throw new InvalidOperationException($"Path '{PathName}' waypoint '{wayPoint.Name}' has an unsupported action {wayPoint.Action}.");
                }
            }

            // Puts back the limits read before this path's own limits were applied.
            if (jointedArmRobot != null)
            {
                Logger.Info("Restoring torque limits: " + string.Join(", ", originalTorqueLimits));
                Robot.SetTorqueLimits(true, originalTorqueLimits);
            }
        }

        /// <summary>
        /// Diagnostic dump written at error level before a station lookup failure is thrown,
        /// listing each station and its plates.
        /// </summary>
        private void LogMicroplateStations()
        {
            foreach (var station in PhysicalProvider.MicroplateStations)
            {
                if (station.MicroplateInstances.Count > 0)
                    Logger.Error("Microplate station " + station.Name + " holds microplates: " + string.Join(", ", station.MicroplateInstances));
                else
                    Logger.Error("Microplate station " + station.Name + " is empty.");
            }
        }

        /// <summary>
        /// Diagnostic dump written at error level alongside the station dump, listing each group
        /// and its station names.
        /// </summary>
        private void LogMicroplateStationGroups()
        {
            foreach (var group in PhysicalProvider.MicroplateStationGroups)
            {
                if (group.MicroplateStationNames.Count > 0)
                    Logger.Error("Microplate station group " + group.Name + " holds stations: " + string.Join(", ", group.MicroplateStationNames));
                else
                    Logger.Error("Microplate station group " + group.Name + " has no stations.");
            }
        }

        /// <summary>
        /// Places the held plate on top of the station's stack: hover at a safe height over the
        /// first gripper location, descend to the slot above the current stack, release by moving
        /// the gripper, record the plate, then rise back to the safe point.
        /// </summary>
        private async Task PushMicroplateAsync(PickAndPlaceWayPoint wayPoint, MicroplateStation station, bool continuousPath)
        {
            // The station's microplate type supplies HeightDelta, the stack pitch used for every
            // height computed below.
            string microplateName = station.MicroplateName;
            if (string.IsNullOrEmpty(microplateName))
                throw new Exception("Unable to push microplate to station " + station.Name + ", the station has no microplate type.");

            var microplate = PhysicalProvider.Microplates.FirstOrDefault(m => m.Name == microplateName);
            if (microplate == null)
                throw new Exception("Unable to push microplate to station " + station.Name + ", the microplate type " + microplateName + " could not be found.");

            // Every point built here shares the station's first gripper X, Y and orientation, so
            // after reaching the safe point the arm moves only vertically; Z is filled in per
            // model series below.
            var safeWayPoint = new PickAndPlaceWayPoint
            {
                ToolX = station.FirstMicroplateGripperLocation.XYZ.X,
                ToolY = station.FirstMicroplateGripperLocation.XYZ.Y,
                ToolU = station.FirstMicroplateGripperLocation.UVW.U,
                ToolV = station.FirstMicroplateGripperLocation.UVW.V,
                ToolW = station.FirstMicroplateGripperLocation.UVW.W,
                ToolArmOrientation = RobotPartArm.Righty.ToString(),
                ToolSpeed = wayPoint.ToolSpeed,
                ToolAcceleration = wayPoint.ToolAcceleration,
                ToolVelocity = wayPoint.ToolVelocity
            };

            if (station.MicroplateCount < 0)
                throw new Exception($"Microplate station {station.MicroplateName} has an invalid microplate count {station.MicroplateCount}.");

            // Slot above the current top plate, count times pitch above the first location: with 2
            // plates, pitch 10 and first Z 100, the target is 120.
            double targetZ = station.MicroplateCount * microplate.HeightDelta + station.FirstMicroplateGripperLocation.XYZ.Z;
            // Safe Z is the robot's safety height on the first four series. On Series400 and
            // Series500 it is the top of a full stack plus clearance: with MaxMicroplateCount 5,
            // pitch 10 and first Z 100, that is 150 plus the clearance.
            switch (PhysicalProvider.ModelSeries)
            {
                case ModelSeries.Series200:
                case ModelSeries.Series200ClickWell:
                case ModelSeries.SeriesQuaviDexLinkLayoutA:
                case ModelSeries.SeriesQuaviDexLinkLayoutB:
                    safeWayPoint.ToolZ = Robot.GetSafety(1).XYZ.Z;
                    break;
                case ModelSeries.Series400:
                case ModelSeries.Series500:
                    double stackTopZ = station.MaxMicroplateCount * microplate.HeightDelta + station.FirstMicroplateGripperLocation.XYZ.Z;
                    safeWayPoint.ToolZ = stackTopZ + MicroplateClearanceHeight;
                    break;
                default:
                    throw new NotSupportedException($"Pushing microplates is not supported on model series {PhysicalProvider.ModelSeries}.");
            }

            // These points always ask for Righty, so on SeriesQuaviDexLinkLayoutB MoveToWayPoint
            // throws unless the arm is currently right-handed, and on other series it logs the arm
            // warning for each point.
            MoveToWayPoint(safeWayPoint, continuousPath);

            var targetWayPoint = new PickAndPlaceWayPoint
            {
                ToolX = station.FirstMicroplateGripperLocation.XYZ.X,
                ToolY = station.FirstMicroplateGripperLocation.XYZ.Y,
                ToolZ = targetZ,
                ToolU = station.FirstMicroplateGripperLocation.UVW.U,
                ToolV = station.FirstMicroplateGripperLocation.UVW.V,
                ToolW = station.FirstMicroplateGripperLocation.UVW.W,
                ToolArmOrientation = RobotPartArm.Righty.ToString(),
                ToolSpeed = wayPoint.ToolSpeed,
                ToolAcceleration = wayPoint.ToolAcceleration,
                ToolVelocity = wayPoint.ToolVelocity
            };
            MoveToWayPoint(targetWayPoint, continuousPath);

            // Only the gripper fields are set; MoveGripperAsync uses just GripperPosition and
            // GripperVelocity and waits until that position is reached.
            var gripperWayPoint = new PickAndPlaceWayPoint
            {
                GripperPosition = wayPoint.GripperPosition,
                GripperVelocity = wayPoint.GripperVelocity
            };
            await MoveGripperAsync(gripperWayPoint);

            // The record changes only after the gripper has moved, so a gripper timeout leaves the
            // station count unchanged.
            if (!station.PushMicroplate(wayPoint.MicroplateIdentifier))
            {
                string microplateIdentifier = wayPoint.MicroplateIdentifier ?? "(unnamed)";
                throw new Exception($"Could not push microplate {microplateIdentifier} to station {station.Name}, the station holds {station.MicroplateInstances.Count} of {station.MaxMicroplateCount} microplates.");
            }

            // Retracts to the same safe point used on the way in.
            MoveToWayPoint(safeWayPoint, continuousPath);
        }

        /// <summary>
        /// Mirror of pushing: check that the top plate is the expected one, hover, descend to the
        /// top plate, grip with force detection, remove the record, then rise.
        /// </summary>
        private async Task PopMicroplateAsync(PickAndPlaceWayPoint wayPoint, MicroplateStation station, bool continuousPath)
        {
            string microplateName = station.MicroplateName;
            if (string.IsNullOrEmpty(microplateName))
                throw new Exception("Unable to pop microplate from station " + station.Name + ", the station has no microplate type.");

            var microplate = PhysicalProvider.Microplates.FirstOrDefault(m => m.Name == microplateName);
            if (microplate == null)
                throw new Exception("Unable to pop microplate from station " + station.Name + ", the microplate type " + microplateName + " could not be found.");

            string topMicroplate;
            // Peek leaves the station unchanged; the pop below happens only after the gripper has
            // detected a plate.
            if (!station.PeekMicroplate(out topMicroplate))
                throw new Exception("Unable to pop microplate from station " + station.Name + ", the station is empty.");

            // An empty identifier accepts whatever plate is on top; string.Compare here is
            // culture-sensitive and case-sensitive.
            if (!string.IsNullOrEmpty(wayPoint.MicroplateIdentifier) && string.Compare(wayPoint.MicroplateIdentifier, topMicroplate) != 0)
                throw new Exception("Unable to pop microplate from station " + station.Name + ", expected microplate " + wayPoint.MicroplateIdentifier + " but the top microplate is " + topMicroplate);

            var safeWayPoint = new PickAndPlaceWayPoint
            {
                ToolX = station.FirstMicroplateGripperLocation.XYZ.X,
                ToolY = station.FirstMicroplateGripperLocation.XYZ.Y,
                ToolU = station.FirstMicroplateGripperLocation.UVW.U,
                ToolV = station.FirstMicroplateGripperLocation.UVW.V,
                ToolW = station.FirstMicroplateGripperLocation.UVW.W,
                ToolArmOrientation = RobotPartArm.Righty.ToString(),
                ToolSpeed = wayPoint.ToolSpeed,
                ToolAcceleration = wayPoint.ToolAcceleration,
                ToolVelocity = wayPoint.ToolVelocity
            };

            if (station.MicroplateCount <= 0)
                throw new Exception($"Microplate station {station.MicroplateName} has no microplate to pop, count is {station.MicroplateCount}.");

            // Gripping height of the top plate, one pitch below the push target: with 3 plates,
            // pitch 10 and first Z 100, it is 120.
            double targetZ = (station.MicroplateCount - 1) * microplate.HeightDelta + station.FirstMicroplateGripperLocation.XYZ.Z;
            switch (PhysicalProvider.ModelSeries)
            {
                case ModelSeries.Series200:
                case ModelSeries.Series200ClickWell:
                case ModelSeries.SeriesQuaviDexLinkLayoutA:
                case ModelSeries.SeriesQuaviDexLinkLayoutB:
                    safeWayPoint.ToolZ = Robot.GetSafety(1).XYZ.Z;
                    break;
                case ModelSeries.Series400:
                case ModelSeries.Series500:
                    double stackTopZ = station.MaxMicroplateCount * microplate.HeightDelta + station.FirstMicroplateGripperLocation.XYZ.Z;
                    safeWayPoint.ToolZ = stackTopZ + MicroplateClearanceHeight;
                    break;
                default:
                    throw new NotSupportedException($"Popping microplates is not supported on model series {PhysicalProvider.ModelSeries}.");
            }

            Logger.Info($"Popping microplate from station {station.Name} holding {station.MicroplateCount} microplates.");
            Logger.Info($"First microplate gripper height: {station.FirstMicroplateGripperLocation.XYZ.Z}");
            Logger.Info($"Safe height: {safeWayPoint.ToolZ}");
            Logger.Info($"Target height: {targetZ}");

            MoveToWayPoint(safeWayPoint, continuousPath);

            var targetWayPoint = new PickAndPlaceWayPoint
            {
                ToolX = station.FirstMicroplateGripperLocation.XYZ.X,
                ToolY = station.FirstMicroplateGripperLocation.XYZ.Y,
                ToolZ = targetZ,
                ToolU = station.FirstMicroplateGripperLocation.UVW.U,
                ToolV = station.FirstMicroplateGripperLocation.UVW.V,
                ToolW = station.FirstMicroplateGripperLocation.UVW.W,
                ToolArmOrientation = RobotPartArm.Righty.ToString(),
                ToolSpeed = wayPoint.ToolSpeed,
                ToolAcceleration = wayPoint.ToolAcceleration,
                ToolVelocity = wayPoint.ToolVelocity
            };
            MoveToWayPoint(targetWayPoint, continuousPath);

            var gripperWayPoint = new PickAndPlaceWayPoint
            {
                GripperPosition = wayPoint.GripperPosition,
                GripperVelocity = wayPoint.GripperVelocity
            };
            // Here GripperPosition is an extra squeeze distance beyond where the plate is
            // detected, not an absolute position.
            await CloseGripperAsync(gripperWayPoint);

            string poppedMicroplate;
            // Removes the record for the identifier; on failure the message includes what the
            // station returned.
            if (!station.PopMicroplate(wayPoint.MicroplateIdentifier, out poppedMicroplate))
            {
                string microplateIdentifier = wayPoint.MicroplateIdentifier ?? "(unnamed)";
                throw new Exception("Could not pop microplate " + microplateIdentifier + ", the station returned " + poppedMicroplate + ".");
            }

            // Rises with the plate to the safe point before the next waypoint.
            MoveToWayPoint(safeWayPoint, continuousPath);
        }

        /// <summary>
        /// Waits with no time limit for the controller to be idle, then drives the gripper to 0 mm
        /// at the calibration's fast speed; it does not wait for that motion to finish.
        /// </summary>
        private async Task OpenGripperAsync()
        {
            bool busy = await GripperController.GetIsBusyAsync(GripperControllerAddress, GripperControllerTimeout, source.Token);
            if (busy)
            {
                Logger.Info("The controller is busy, waiting to open the gripper..");
            }
            while (busy)
            {
                await Task.Delay(MotorEnablingDelay);
                busy = await GripperController.GetIsBusyAsync(GripperControllerAddress, GripperControllerTimeout, source.Token);
            }

            try
            {
                Logger.Info("Opening the gripper.");
                await GripperController.SetRunCurrentAsync(GripperControllerAddress, GripperControllerTimeout, GripperRunCurrent, source.Token);
                // FastSpeed is read from the calibration at call time, unlike the values copied in
                // the constructor.
                await GripperController.SetVelocityAsync(GripperControllerAddress, GripperControllerTimeout, ReadOnlyCalibration.MechanicalPickAndPlace.FastSpeed, MotorController.MotorVelocityUnits.MillimetersPerSec, source.Token);
                await GripperController.MoveAbsoluteAsync(GripperControllerAddress, GripperControllerTimeout, 0d, MotorController.MotorDistanceUnits.Millimeters, source.Token);
            }
            catch (Exception ex)
            {
                // A failure in any of the three calls falls back to homing with the normal run
                // current; a failure while homing propagates.
                Logger.Warn("Failed to open the gripper, homing the gripper instead.", ex);
                await GripperController.SetRunCurrentAsync(GripperControllerAddress, GripperControllerTimeout, GripperRunCurrent, source.Token);
                await GripperController.HomeAsync(GripperControllerAddress, GripperControllerTimeout, source.Token);
            }
        }

        /// <summary>
        /// Moves the gripper to an absolute position, then polls until the controller is idle and
        /// within tolerance, failing after GripperMoveTimeout milliseconds.
        /// </summary>
        private async Task MoveGripperAsync(PickAndPlaceWayPoint wayPoint)
        {
            bool busy = await GripperController.GetIsBusyAsync(GripperControllerAddress, GripperControllerTimeout, source.Token);
            if (busy)
            {
                Logger.Info("The controller is busy, waiting..");
            }
            while (busy)
            {
                await Task.Delay(MotorEnablingDelay);
                busy = await GripperController.GetIsBusyAsync(GripperControllerAddress, GripperControllerTimeout, source.Token);
            }

            Logger.Info($"Moving the gripper to {wayPoint.GripperPosition} mm at {wayPoint.GripperVelocity} mm/s.");
            await GripperController.SetRunCurrentAsync(GripperControllerAddress, GripperControllerTimeout, GripperRunCurrent, source.Token);
            await GripperController.SetVelocityAsync(GripperControllerAddress, GripperControllerTimeout, wayPoint.GripperVelocity, MotorController.MotorVelocityUnits.MillimetersPerSec, source.Token);
            await GripperController.MoveAbsoluteAsync(GripperControllerAddress, GripperControllerTimeout, wayPoint.GripperPosition, MotorController.MotorDistanceUnits.Millimeters, source.Token);

            // The timeout is measured from here, after the move command has been sent.
            var startTime = DateTime.Now;
            busy = true;
            double distance = double.MaxValue;
            // Both conditions must clear, so an idle controller that is off by more than the
            // tolerance keeps polling. With tolerance 0.1 and target 20, a reading of 19.95 ends
            // the loop once the controller is idle.
            while (busy || distance > ForceDetectionTolerance)
            {
                busy = await GripperController.GetIsBusyAsync(GripperControllerAddress, GripperControllerTimeout, source.Token);
                double position = await GripperController.GetAbsolutePositionAsync(GripperControllerAddress, GripperControllerTimeout, source.Token);
                distance = Math.Abs(wayPoint.GripperPosition - position);
                // Checked on every iteration, so the error carries the last measured position.
                if (DateTime.Now.Subtract(startTime).TotalMilliseconds > GripperMoveTimeout)
                {
                    throw new TimeoutException($"The gripper did not reach {wayPoint.GripperPosition} mm, it is at {position} mm, {distance} mm away.");
                }
                await Task.Delay(MotorEnablingDelay);
            }
        }

        /// <summary>
        /// Grips by force detection: closes at the low probing current toward
        /// ForceDetectionPosition, reads where the jaws stopped, and if that point is short of the
        /// target by more than the tolerance, squeezes wayPoint.GripperPosition further at the
        /// normal current.
        /// </summary>
        private async Task CloseGripperAsync(PickAndPlaceWayPoint wayPoint)
        {
            bool busy = await GripperController.GetIsBusyAsync(GripperControllerAddress, GripperControllerTimeout, source.Token);
            if (busy)
            {
                Logger.Info("The controller is busy, waiting..");
            }
            while (busy)
            {
                await Task.Delay(MotorEnablingDelay);
                busy = await GripperController.GetIsBusyAsync(GripperControllerAddress, GripperControllerTimeout, source.Token);
            }

            Logger.Info($"Closing the gripper towards {ForceDetectionPosition} mm at {wayPoint.GripperVelocity} mm/s to detect the microplate.");
            await GripperController.SetRunCurrentAsync(GripperControllerAddress, GripperControllerTimeout, ForceDetectionRunCurrent, source.Token);
            await GripperController.SetVelocityAsync(GripperControllerAddress, GripperControllerTimeout, wayPoint.GripperVelocity, MotorController.MotorVelocityUnits.MillimetersPerSec, source.Token);
            await GripperController.MoveAbsoluteAsync(GripperControllerAddress, GripperControllerTimeout, ForceDetectionPosition, MotorController.MotorDistanceUnits.Millimeters, source.Token);

            busy = true;
            // Waits for the probing move to stop, with no time limit; a delay follows each poll,
            // so at least one delay comes after the idle reading.
            while (busy)
            {
                busy = await GripperController.GetIsBusyAsync(GripperControllerAddress, GripperControllerTimeout, source.Token);
                await Task.Delay(MotorEnablingDelay);
            }

            double detectedPosition = await GripperController.GetAbsolutePositionAsync(GripperControllerAddress, GripperControllerTimeout, source.Token);
            // Stopping at the probe target means nothing was gripped: with target 30 and tolerance
            // 0.5, a stop at 29.8 throws, while a stop at 22 counts as a plate.
            if (Math.Abs(ForceDetectionPosition - detectedPosition) <= ForceDetectionTolerance)
            {
                throw new Exception("No microplate was detected by the gripper.");
            }

            Logger.Info($"Microplate detected at {detectedPosition} mm, gripping {wayPoint.GripperPosition} mm further.");
            await GripperController.SetRunCurrentAsync(GripperControllerAddress, GripperControllerTimeout, GripperRunCurrent, source.Token);
            // The final position is relative to the detection point: detection at 22 mm with
            // GripperPosition 1.5 gives 23.5 mm.
            await GripperController.MoveAbsoluteAsync(GripperControllerAddress, GripperControllerTimeout, detectedPosition + wayPoint.GripperPosition, MotorController.MotorDistanceUnits.Millimeters, source.Token);

            // The final squeeze is waited on so the plate is held before the arm moves.
            busy = true;
            while (busy)
            {
                busy = await GripperController.GetIsBusyAsync(GripperControllerAddress, GripperControllerTimeout, source.Token);
                await Task.Delay(MotorEnablingDelay);
            }
        }

        /// <summary>
        /// Moves the tool to a waypoint's pose at the speed its ToolSpeed selects, skipping any
        /// motion the last known pose already satisfies, and records the commanded pose.
        /// </summary>
        private void MoveToWayPoint(PickAndPlaceWayPoint wayPoint, bool continuousPath)
        {
            // Three orientation angles all below double.Epsilon in magnitude count as unset and
            // are rejected, except on four-axis arms.
            if (Math.Abs(wayPoint.ToolU) < double.Epsilon && Math.Abs(wayPoint.ToolV) < double.Epsilon && Math.Abs(wayPoint.ToolW) < double.Epsilon
                && PhysicalProvider.Robot.EnvironmentManipulationType != RobotEnvironmentManipulationType.FourAxisArm)
            {
                throw new InvalidOperationException("The tool orientation is not set for waypoint " + wayPoint.Name);
            }

            var position = new Point3d(wayPoint.ToolX, wayPoint.ToolY, wayPoint.ToolZ);
            var orientation = new Point3d(wayPoint.ToolU, wayPoint.ToolV, wayPoint.ToolW);
            // Righty is the default when the string does not parse, or when the series ignores it.
            RobotPartArm arm = RobotPartArm.Righty;

            RobotPartArm parsedArm;
            // An arm orientation that parses is honoured only on SeriesQuaviDexLinkLayoutB. On other
            // series it is logged and Right is used instead.
            if (Enum.TryParse(wayPoint.ToolArmOrientation, out parsedArm))
            {
                if (PhysicalProvider.ModelSeries != ModelSeries.SeriesQuaviDexLinkLayoutB)
                {
                    Logger.Warn($"Waypoint ({wayPoint.ToolX}, {wayPoint.ToolY}, {wayPoint.ToolZ}, {wayPoint.ToolU}, {wayPoint.ToolV}, {wayPoint.ToolW}) specifies the arm orientation '{wayPoint.ToolArmOrientation}'. "
                        + $"The arm orientation is only used on {ModelSeries.SeriesQuaviDexLinkLayoutB}, using '{arm}'.");
                }
                else
                {
                    arm = parsedArm;
                    // Arm changes happen only through FlipArm; a waypoint asking for the other arm
                    // is refused rather than flipped implicitly.
                    if (LastKnownPoint.Arm != arm)
                    {
                        throw new ArgumentException("The waypoint arm orientation does not match the current arm orientation, flip the arm first.");
                    }
                }
            }

            // A move is needed when the position is not NearEqual to the last commanded point, or
            // when the arm differs from the arm recorded at path start.
            bool moveNeeded = !LastKnownPoint.XYZ.NearEqual(position) || LastKnownToolOrientationPointArm != arm;
            // Orientation is compared separately so that a pure rotation can use
            // SetAbsoluteOrientation instead of a full move.
            bool rotationNeeded = LastKnownToolOrientationPoint != null && !LastKnownToolOrientationPoint.NearEqual(orientation);

            // Power and speed settings are applied on every call, even when no motion follows.
            Robot.PowerHigh = EnabledPowerHigh;
            // Custom uses the waypoint's own linear velocity and acceleration but the default
            // rotation settings.
            if (wayPoint.ToolSpeed == PickAndPlaceToolSpeed.Custom)
            {
                Robot.Speed = wayPoint.ToolVelocity;
                Robot.Acceleration = wayPoint.ToolAcceleration;
                Robot.RotationSpeed = ReadOnlyCalibration.Default.RotationSpeed;
                Robot.RotationAcceleration = ReadOnlyCalibration.Default.RotationAcceleration;
            }
            else
            {
                // Preset speeds come from the default calibration; only High changes the rotation
                // speed and acceleration.
                switch (wayPoint.ToolSpeed)
                {
                    case PickAndPlaceToolSpeed.Low:
                        Robot.Speed = ReadOnlyCalibration.Default.LowSpeed;
                        Robot.Acceleration = ReadOnlyCalibration.Default.LowAcceleration;
                        Robot.RotationSpeed = ReadOnlyCalibration.Default.RotationSpeed;
                        Robot.RotationAcceleration = ReadOnlyCalibration.Default.RotationAcceleration;
                        break;
                    case PickAndPlaceToolSpeed.Normal:
                        Robot.Speed = ReadOnlyCalibration.Default.Speed;
                        Robot.Acceleration = ReadOnlyCalibration.Default.Acceleration;
                        Robot.RotationSpeed = ReadOnlyCalibration.Default.RotationSpeed;
                        Robot.RotationAcceleration = ReadOnlyCalibration.Default.RotationAcceleration;
                        break;
                    case PickAndPlaceToolSpeed.High:
                        Robot.Speed = ReadOnlyCalibration.Default.HighSpeed;
                        Robot.Acceleration = ReadOnlyCalibration.Default.HighAcceleration;
                        Robot.RotationSpeed = ReadOnlyCalibration.Default.HighRotationSpeed;
                        Robot.RotationAcceleration = ReadOnlyCalibration.Default.HighRotationAcceleration;
                        break;
                    default:
                        // An unknown speed value throws before any motion starts.
                        throw new ArgumentOutOfRangeException(nameof(wayPoint.ToolSpeed));
                }
            }

            // A move carries position, orientation and arm together, so any rotation is included
            // and needs no separate command.
            if (moveNeeded)
            {
                Logger.Info($"Moving to ({wayPoint.ToolX}, {wayPoint.ToolY}, {wayPoint.ToolZ}, {wayPoint.ToolU}, {wayPoint.ToolV}, {wayPoint.ToolW}) with arm {arm}.");
                // Continuous-path moves are used only within runs of consecutive Move waypoints.
                if (continuousPath)
                    Robot.MoveToPointContinuousPath(new SixAxisPoint(position, orientation, arm), 1, arm);
                else
                    Robot.MoveToPoint(new SixAxisPoint(position, orientation, arm), 1, arm);

                // Records the commanded pose, not a read-back of the robot position.
                LastKnownPoint = new SixAxisPoint(position, orientation, arm);
                if (rotationNeeded)
                {
                    LastKnownToolOrientationPoint = orientation;
                }
            }
            else if (rotationNeeded)
            {
                Logger.Info($"Rotating the tool to ({wayPoint.ToolU}, {wayPoint.ToolV}, {wayPoint.ToolW}).");
                // Rotation in place uses the orientation's X, Y and Z, which hold U, V and W.
                Robot.SetAbsoluteOrientation(orientation.X, orientation.Y, orientation.Z, 1);
                LastKnownToolOrientationPoint = orientation;
            }
        }

        /// <summary>
        /// Brings the arm to its safety position by a route that depends on the model series and on
        /// where the arm is, then re-reads the pose so later waypoints compare against it.
        /// </summary>
        private void MoveRobotToSafety(PickAndPlaceWayPoint wayPoint)
        {
            Robot.PowerHigh = EnabledPowerHigh;
            switch (PhysicalProvider.ModelSeries)
            {
                // Tested from left to right along X: inside an imager, then left of the left
                // crossover, then left of the right crossover; each route ends with a move to
                // safety.
                case ModelSeries.SeriesQuaviDexLinkLayoutA:
                    {
                        string imagerName = Imager?.GetImagerRobotIsIn();
                        var currentPoint = Robot.GetFullPositionAsSixAxisPoint(1);
                        // Imager is dereferenced only after a non-empty imager name, which needs a
                        // non-null Imager, so the null case falls through to the gantry checks.
                        if (!string.IsNullOrEmpty(imagerName) && currentPoint.XYZ.X < Imager.EntryPoint(imagerName, ToolType.MechanicalPickAndPlace, EntryPointType.Cage).XYZ.X)
                        {
                            ExitImagerThroughGantry(Robot, Gantry, Imager, GantryName, imagerName);
                        }
                        else if (currentPoint.XYZ.X < Gantry.CrossoverPoint(GantryName, ToolType.MechanicalPickAndPlace, CrossoverPointType.Left).XYZ.X)
                        {
                            MoveThroughLeftCrossover(Robot, Gantry, GantryName);
                        }
                        else if (currentPoint.XYZ.X < Gantry.CrossoverPoint(GantryName, ToolType.MechanicalPickAndPlace, CrossoverPointType.Right).XYZ.X)
                        {
                            MoveThroughRightCrossover(Robot, Gantry, GantryName);
                        }
                        else if (!Robot.MoveToSafety(false, true))
                        {
                            string message = "Failed to move the robot to safety.";
                            Logger.Error(message);
                            throw new Exception(message);
                        }
                        break;
                    }
                // LayoutB chooses by arm: a left-handed arm is flipped to the right first, and a
                // right-handed arm rises and backs out to safety.
                case ModelSeries.SeriesQuaviDexLinkLayoutB:
                    {
                        Robot.PrepareToMove();
                        var currentPoint = Robot.GetFullPositionAsSixAxisPoint(1);
                        if (currentPoint.Arm == RobotPartArm.Lefty)
                        {
                            string incubatorName = Incubator?.GetIncubatorRobotIsIn();
                            if (!string.IsNullOrEmpty(incubatorName))
                            {
                                // Leaving an incubator takes the same flip-then-safety route as
                                // the other left-handed case.
                                ExitIncubator(Robot, Incubator, incubatorName);
                            }
                            else
                            {
                                FlipToRightArm(Robot);
                                MoveFromFlipPositionToSafety(Robot);
                            }
                        }
                        else if (currentPoint.Arm == RobotPartArm.Righty)
                        {
                            string imagerName = Imager?.GetImagerRobotIsIn();
                            string microscopeName = Microscope?.GetMicroscopeRobotIsIn();
                            // The imager is checked before the microscope; both, and the fallback,
                            // take the same route up and back to safety.
                            if (!string.IsNullOrEmpty(imagerName))
                            {
                                ExitImager(Robot, Imager, imagerName);
                            }
                            else if (!string.IsNullOrEmpty(microscopeName))
                            {
                                ExitMicroscope(Robot, Microscope, microscopeName);
                            }
                            else
                            {
                                MoveUpAndBackToSafety(Robot);
                            }
                        }
                        else
                        {
                            // Any arm other than Lefty or Righty is unsupported.
                            throw new NotSupportedException($"The arm orientation {Robot.Robot.Position.Arm} is not supported.");
                        }
                        break;
                    }
                // Series500 moves straight to safety; series without a case, such as Series200,
                // Series200ClickWell and Series400, reach the default case and throw.
                case ModelSeries.Series500:
                    if (!Robot.MoveToSafety(false, true))
                    {
                        string message = "Failed to move the robot to safety.";
                        Logger.Error(message);
                        throw new Exception(message);
                    }
                    break;
                default:
                    throw new NotSupportedException($"Moving to safety is not supported on model series {PhysicalProvider.ModelSeries}.");
            }

            // Safety moves bypass MoveToWayPoint, so the pose is read back to keep the last known
            // point and orientation correct.
            var safetyPoint = Robot.GetFullPositionAsSixAxisPoint(1);
            Logger.Info($"Robot moved to safety at {safetyPoint}.");
            LastKnownPoint = safetyPoint;
            LastKnownToolOrientationPoint = new Point3d(safetyPoint.UVW.U, safetyPoint.UVW.V, safetyPoint.UVW.W);
        }

        /// <summary>
        /// Leaves an imager through its cage entry: rise inside to the entry point's height if
        /// lower, move to the entry point, then continue through both gantry crossovers to safety.
        /// </summary>
        private static void ExitImagerThroughGantry(IRobotProvider robot, IGantryController gantry, IImagerController imager, string gantryName, string imagerName)
        {
            var entryPoint = imager.EntryPoint(imagerName, ToolType.MechanicalPickAndPlace, EntryPointType.Cage);
            var currentPoint = new SixAxisPoint(robot.GetFullPositionAsSixAxisPoint(1));
            // Only raises when below; an arm already higher moves directly to the entry point.
            if (currentPoint.XYZ.Z < entryPoint.XYZ.Z)
            {
                currentPoint.XYZ.Z = entryPoint.XYZ.Z;
                if (!robot.MoveToPoint(currentPoint, 1, RobotPartArm.Righty))
                {
                    string message = $"Failed to raise the robot to {currentPoint} inside the imager.";
                    Log.Error(message);
                    throw new Exception(message);
                }
            }

            if (!robot.MoveToPoint(entryPoint, 1, RobotPartArm.Righty))
            {
                string message = $"Failed to move the robot to the imager entry point {entryPoint}.";
                Log.Error(message);
                throw new Exception(message);
            }

            MoveThroughLeftCrossover(robot, gantry, gantryName);
        }

        /// <summary>
        /// Goes to the left crossover, then continues through the right crossover and on to safety.
        /// </summary>
        private static void MoveThroughLeftCrossover(IRobotProvider robot, IGantryController gantry, string gantryName)
        {
            var leftCrossover = gantry.CrossoverPoint(gantryName, ToolType.MechanicalPickAndPlace, CrossoverPointType.Left);
            if (!robot.MoveToPoint(leftCrossover, 1, RobotPartArm.Righty))
            {
                string message = $"Failed to move the robot to the left gantry crossover point {leftCrossover}.";
                Log.Error(message);
                throw new Exception(message);
            }

            MoveThroughRightCrossover(robot, gantry, gantryName);
        }

        /// <summary>
        /// Waits for the gantry to stop, rises to safety height if lower, crosses to the right
        /// crossover and ends with MoveToSafety.
        /// </summary>
        private static void MoveThroughRightCrossover(IRobotProvider robot, IGantryController gantry, string gantryName)
        {
            var rightCrossover = gantry.CrossoverPoint(gantryName, ToolType.MechanicalPickAndPlace, CrossoverPointType.Right);
            // Waited on before any arm motion toward the crossover.
            gantry.WaitForGantryToStopMoving(gantryName);

            var safetyPoint = robot.GetSafety(1);
            var currentPoint = new SixAxisPoint(robot.GetFullPositionAsSixAxisPoint(1));
            // Raising first makes the move toward the crossover start at or above safety height.
            if (currentPoint.XYZ.Z < safetyPoint.XYZ.Z)
            {
                currentPoint.XYZ.Z = safetyPoint.XYZ.Z;
                if (!robot.MoveToPoint(currentPoint, 1, RobotPartArm.Righty))
                {
                    string message = $"Failed to raise the robot to {currentPoint} before crossing the gantry.";
                    Log.Error(message);
                    throw new Exception(message);
                }
            }

            if (!robot.MoveToPoint(rightCrossover, 1, RobotPartArm.Righty))
            {
                string message = $"Failed to move the robot to the right gantry crossover point {rightCrossover}.";
                Log.Error(message);
                throw new Exception(message);
            }

            if (!robot.MoveToSafety(false, true))
            {
                string message = "Failed to move the robot to safety.";
                Log.Error(message);
                throw new Exception(message);
            }
        }

        /// <summary>
        /// Takes the same route as a left-handed arm outside an incubator: flip, then move from the
        /// flip position to safety.
        /// </summary>
        private static void ExitIncubator(IRobotProvider robot, IIncubatorController incubator, string incubatorName)
        {
            FlipToRightArm(robot);
            MoveFromFlipPositionToSafety(robot);
        }

        /// <summary>
        /// Changes a left-handed arm to right-handed at the robot's configured flip position: rise
        /// to the flip height at the current X and Y, move to the flip point still left-handed,
        /// then GoToPoint the same point right-handed.
        /// </summary>
        private static void FlipToRightArm(IRobotProvider robot)
        {
            var currentPoint = robot.GetFullPositionAsSixAxisPoint(1);
            // Only a left-handed arm is accepted here.
            if (currentPoint.Arm != RobotPartArm.Lefty)
            {
                string message = $"Cannot flip the arm from orientation {robot.Robot.Position.Arm}.";
                Log.Error(message);
                throw new Exception(message);
            }

            // Both flip points come from the configured flip position and differ only in arm.
            var leftFlipPoint = new SixAxisPoint(robot.Robot.Flip.Arm.Position);
            leftFlipPoint.Arm = RobotPartArm.Lefty;
            var rightFlipPoint = new SixAxisPoint(robot.Robot.Flip.Arm.Position);
            rightFlipPoint.Arm = RobotPartArm.Righty;

            var raisedPoint = new SixAxisPoint(currentPoint);
            raisedPoint.XYZ.Z = leftFlipPoint.XYZ.Z;
            if (!robot.MoveToPointContinuousPath(raisedPoint, 1, RobotPartArm.Lefty))
            {
                string message = $"Failed to move the robot to {raisedPoint}.";
                Log.Error(message);
                throw new Exception(message);
            }

            if (!robot.MoveToPointContinuousPath(leftFlipPoint, 1, RobotPartArm.Lefty))
            {
                string message = $"Failed to move the robot to the flip position {leftFlipPoint}.";
                Log.Error(message);
                throw new Exception(message);
            }

            if (!robot.GoToPoint(rightFlipPoint, 1, RobotPartArm.Righty, true))
            {
                string message = $"Failed to flip the arm at {rightFlipPoint}.";
                Log.Error(message);
                throw new Exception(message);
            }
        }

        /// <summary>
        /// Starts at the flip position, right-handed: rise to safety Z, move in Y to the safety Y
        /// at the flip X, then go to the safety point; each leg is a continuous-path move.
        /// </summary>
        private static void MoveFromFlipPositionToSafety(IRobotProvider robot)
        {
            var flipPoint = new SixAxisPoint(robot.Robot.Flip.Arm.Position) { Arm = RobotPartArm.Righty };
            var safetyPoint = new SixAxisPoint(robot.GetSafety(1));

            var raisedPoint = new SixAxisPoint(flipPoint);
            raisedPoint.XYZ.Z = safetyPoint.XYZ.Z;
            if (!robot.MoveToPointContinuousPath(raisedPoint, 1, RobotPartArm.Righty))
            {
                string message = $"Failed to move the robot from the flip position to {raisedPoint}.";
                Log.Error(message);
                throw new Exception(message);
            }

            var alignedPoint = new SixAxisPoint(flipPoint);
            alignedPoint.XYZ.Y = safetyPoint.XYZ.Y;
            alignedPoint.XYZ.Z = safetyPoint.XYZ.Z;
            if (!robot.MoveToPointContinuousPath(alignedPoint, 1, RobotPartArm.Righty))
            {
                string message = $"Failed to move the robot from the flip position to {alignedPoint}.";
                Log.Error(message);
                throw new Exception(message);
            }

            if (!robot.MoveToPointContinuousPath(safetyPoint, 1, RobotPartArm.Righty))
            {
                string message = $"Failed to move the robot to the safety point {safetyPoint}.";
                Log.Error(message);
                throw new Exception(message);
            }
        }

        /// <summary>
        /// Same three legs from the current position: up to safety Z, back to safety Y at the
        /// current X, then to the safety point.
        /// </summary>
        private static void MoveUpAndBackToSafety(IRobotProvider robot)
        {
            var currentPoint = robot.GetFullPositionAsSixAxisPoint(1);
            var safetyPoint = robot.GetSafety(1);

            var raisedPoint = new SixAxisPoint(currentPoint);
            raisedPoint.XYZ.Z = safetyPoint.XYZ.Z;
            if (!robot.MoveToPointContinuousPath(raisedPoint, 1, RobotPartArm.Righty))
            {
                string message = $"Failed to move the robot to {raisedPoint}.";
                Log.Error(message);
                throw new Exception(message);
            }

            var alignedPoint = new SixAxisPoint(currentPoint);
            alignedPoint.XYZ.Y = safetyPoint.XYZ.Y;
            alignedPoint.XYZ.Z = safetyPoint.XYZ.Z;
            if (!robot.MoveToPointContinuousPath(alignedPoint, 1, RobotPartArm.Righty))
            {
                string message = $"Failed to move the robot to {alignedPoint}.";
                Log.Error(message);
                throw new Exception(message);
            }

            if (!robot.MoveToPointContinuousPath(safetyPoint, 1, RobotPartArm.Righty))
            {
                string message = $"Failed to move the robot to the safety point {safetyPoint}.";
                Log.Error(message);
                throw new Exception(message);
            }
        }

        /// <summary>
        /// Leaves an imager on LayoutB by the generic up-and-back route.
        /// </summary>
        private static void ExitImager(IRobotProvider robot, IImagerController imager, string imagerName)
        {
            MoveUpAndBackToSafety(robot);
        }

        /// <summary>
        /// Leaves a microscope on LayoutB by the generic up-and-back route.
        /// </summary>
        private static void ExitMicroscope(IRobotProvider robot, IMicroscopeController microscope, string microscopeName)
        {
            MoveUpAndBackToSafety(robot);
        }

        #endregion Orchestration workflow
        #region Conditional Writes


        /// <summary>
        /// Reacts only to a PrintState change into Finishing, by cancelling the shared token; other
        /// properties and states are ignored.
        /// </summary>
        void OnRobotPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(IRobotProvider.PrintState))
                return;

            if (Robot.PrintState != PrintStates.Finishing)
                return;

            try
            {
                // Runs on whatever thread raised PropertyChanged; a failure is logged and not
                // rethrown to the raiser.
                source.Cancel();
            }
            catch (Exception ex)
            {
                Logger.Error("Error occurred trying to cancel motorController." + ex.Message, ex);
            }
        }

        #endregion Conditional Writes



        /// <summary>
        /// Downloads every path from the pick-and-place service, retrying failed attempts; only the
        /// first streamed response is read, and its path list is returned.
        /// </summary>
        private async Task<IList<PickAndPlacePath>> DownloadPathsAsync(string robotName)
        {
            string serverAddressStr = robotName;
            int serverAddressPort;
            if (!BioAssemblyBot.Core.Converters.ServiceAddress.TryParse(serverAddressStr, out serverAddressStr, out serverAddressPort))
            {
                throw new Exception("Need to specify the server address as an IP and port for download the paths. Address is '" + robotName + "' when it should be like '127.0.0.1:5000'");
            }

            // Attempts are counted from 1 while below PathDownloadRetryMaxCount, so a maximum of 3
            // allows attempts 1 and 2.
            int attempts = 1;
            while (attempts < ReadOnlyCalibration.MechanicalPickAndPlace.PathDownloadRetryMaxCount)
            {
                Logger.Info($"Calling robot {robotName} to download paths. Attempt #{attempts}");

                try
                {
                    // Each attempt builds a new client and sends a new request.
                    CALBETOR.PickAndPlace.PickAndPlaceManager.PickAndPlaceManagerClient client = new CALBETOR.PickAndPlace.PickAndPlaceClient(serverAddressStr, serverAddressPort);

                    using (var paths = client.GetPaths(new PathsRequest()))
                    {
                        var returnStream = paths.ResponseStream;
                        using (CancellationTokenSource downloadCancelationTokenSource = new CancellationTokenSource())
                        {
                            // Stream all the paths.
                            var timeout = Task.Delay(ReadOnlyCalibration.MechanicalPickAndPlace.PathDownloadTimeout, CancellationToken.None);
                            // The first message races the download timeout; on timeout the read is
                            // cancelled and the attempt fails.
                            var read = returnStream.MoveNext(downloadCancelationTokenSource.Token);
                            if (await Task.WhenAny(timeout, read) == timeout)
                            {
                                downloadCancelationTokenSource.Cancel();
                                throw new TimeoutException("Server timeouted on the download response.");
                            }

                            // False means the stream ended without any message.
                            if (!(read.Result))
                            {
                                throw new Exception($"Error streaming the expected response from server {robotName}.");
                            }

                            var allPaths = returnStream.Current.Paths.ToList();

                            Logger.Info("Downloaded paths from server.");
                            return allPaths;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Every failure in the attempt, timeouts included, is logged and the loop
                    // tries again.
                    Logger.Error($"Failure to download paths on attempt #{attempts}, '{ex.Message}'.", ex);
                }

                attempts++;
            }

            // Reached only after every attempt has failed.
            throw new InvalidOperationException($"Failed to download paths after #{attempts} attempts");
        }

        /// <summary>
        /// Moves the microplates stacked above the wanted one (topmost first) onto other stations
        /// with room in the station's group; false when the station is in no group or a plate has
        /// nowhere to go.
        /// </summary>
        private async Task<bool> TryMoveMicroplatesAboveAsync(List<string> microplatesAbove, MicroplateStation station, PickAndPlaceWayPoint wayPoint, bool continuousPath)
        {
            // Nothing above the wanted plate means there is nothing to move.
            if (microplatesAbove == null || microplatesAbove.Count == 0)
                return true;

            // The first group listing this station decides where the displaced plates may go.
            var group = PhysicalProvider.MicroplateStationGroups.FirstOrDefault(g => g.MicroplateStationNames.Contains(station.Name));
            if (group == null)
                return false;

            foreach (string microplateIdentifier in microplatesAbove)
            {
                // A destination is chosen for each plate, so plates can spread over several
                // stations; the provider call also receives the source station.
                var destination = PhysicalProvider.GetMicroplateStationWithRoom(group, station);
                if (destination == null)
                    return false;

                Logger.Info($"Moving microplate {microplateIdentifier} from station {station.Name} to station {destination.Name}.");
                var moveWayPoint = wayPoint.Clone();
                moveWayPoint.MicroplateIdentifier = microplateIdentifier;
                // Each displaced plate goes through the full pop checks, which require it to be on
                // top, then is pushed to the chosen station.
                await PopMicroplateAsync(moveWayPoint, station, continuousPath);
                await PushMicroplateAsync(moveWayPoint, destination, continuousPath);
            }

            return true;
        }

        /// <summary>
        /// Sets the flag before raising the event, so handlers see the disconnected state.
        /// </summary>
        private void SetPickAndPlaceToolDisconnected()
        {
            SetPickAndPlaceToolStatus(isDisconnected: true);
            this.PickAndPlaceToolDisconnected?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Sets the flag before raising the event, so handlers see the connected state.
        /// </summary>
        private void SetPickAndPlaceToolReconnected()
        {
            SetPickAndPlaceToolStatus(isDisconnected: false);
            this.PickAndPlaceToolReconnected?.Invoke(this, EventArgs.Empty);
        }
    }
}

/*
 * Runs a named pipette protocol from the stored pipette path file on the robot. It walks the
 * path's enabled way points in Order and carries out each one's action: arm moves, pipette
 * aspirate, dispense and mix, microplate well passes, tip pick-up, tip sensor checks, tip discard
 * and rocker moves. Execute calls RunAsync, which loads the path data, configures the mounted
 * pipette and hands off to FollowPipettePathAsync. That method recurses into other paths named by
 * way points and passes the same loaded microplates and tip stations down, so tip removals carry
 * over between levels. A tracked XYZ and UVW pose lets Move way points skip motions that would
 * change nothing, and is re-read from the robot after any step that moves the arm another way;
 * each failing step is rewrapped with its own message and reported through the event sender.
 */
using log4net;
using Calbetor.Data.Pipette.ToolPath;
using CALBETOR.Core.Geometry;
using BioAssemblyBot.Core.Containers;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Orchestration.StorageBays;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Pipette;
using BioAssemblyBot.Core.Provider;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Sockets;
using BioAssemblyBot.Tools.Pipette;
using Calbetor.Data.Pipette;

namespace BioAssemblyBot.Core.Orchestration.Pipette
{
    /// <summary>
    /// Orchestration to follow the selected <see cref="PipettePath"/> using the pipette.
    /// </summary>
    public sealed class FollowPipettePathOrchestration : PrintStateOrchestration
    {
        /// <summary>
        /// Logger for step progress and failures; every catch block in the path walk writes its
        /// rewrapped message here before throwing it on.
        /// </summary>
        private readonly ILog _logger;
        /// <summary>
        /// Receives the error text when Execute catches a failure, so the failure reaches whatever
        /// listens for robot events, not only the log.
        /// </summary>
        private readonly IEventSender _eventSender;
        /// <summary>
        /// Source of the mounted tool, the rocker stages and the waste stations, all looked up by
        /// exact name while the path is walked.
        /// </summary>
        private readonly IPhysicalProvider _physicalProvider;
        /// <summary>
        /// Used only to raise the tip-stations-updated notification after a pick-up removes tips;
        /// the tip lists themselves come from the static TipStationData methods.
        /// </summary>
        private readonly TipStationData _tipStationData;
        /// <summary>
        /// Controller for the single-channel pipette; GetPipetteController hands it out only while
        /// the mounted tool is the single-channel pipette.
        /// </summary>
        private readonly IPipetteController _ambientPipetteController;
        /// <summary>
        /// Controller for the 8-channel pipette, likewise handed out only while that tool is
        /// mounted.
        /// </summary>
        private readonly IPipetteController _ambientPipetteController8Channel;

        /// <summary>
        /// Copied into Robot.PowerHigh before the arm motions of Move, microplate, tip pick-up and
        /// tip discard way points.
        /// </summary>
        private readonly bool _enablePipettesToMoveAtHighPower;
        /// <summary>
        /// Name of the top-level path; compared exactly against PipettePath.Name and against each
        /// way point's PathName.
        /// </summary>
        private readonly string _pathName;
        /// <summary>
        /// Inclusive lower bound on way point Order, applied only to the top-level path and never
        /// to paths followed from it; a value of 5 keeps Orders 5 and above.
        /// </summary>
        private readonly int? _wayPointsFrom;
        /// <summary>
        /// Inclusive upper bound on Order, applied after the lower bound and only to the top-level
        /// path; with from 5 and stop 9, only Orders 5 through 9 run.
        /// </summary>
        private readonly int? _wayPointsStopAt;

        /// <summary>
        /// When true, Execute starts a background reader that logs each line received on a TCP
        /// connection until the path walk completes.
        /// </summary>
        private readonly bool _idleMonitor = false;

        /// <summary>
        /// Tool family the path starts with; the microplate checks pass it to
        /// IsAllowedToolFormFactor, and several error messages name it.
        /// </summary>
        public readonly ToolType InitialToolType;

        /// <summary>
        /// Follows the pipette path named <paramref name="pathName"/> of the protocol file; the tool
        /// the path starts with (<see cref="InitialToolType"/>) is that of its first enabled way point.
        /// </summary>
        public FollowPipettePathOrchestration(
            IRobotProvider robot,
            IPhysicalProvider physical,
            IEventSender eventSender,
            IPipetteController ambientPipetteController,
            IPipetteController ambientPipetteController8Channel,
            TipStationData tipStationData,
            string pathName,
            bool enablePipettesToMoveAtHighPower,
            int? wayPointsFrom = null,
            int? wayPointsStopAt = null)
            : base(robot, "Follow Pipette Path")
        {
            _logger = LogManager.GetLogger(typeof(FollowPipettePathOrchestration));
            _physicalProvider = physical;
            _eventSender = eventSender;
            _ambientPipetteController = ambientPipetteController;
            _ambientPipetteController8Channel = ambientPipetteController8Channel;
            _tipStationData = tipStationData;
            _pathName = pathName;
            _enablePipettesToMoveAtHighPower = enablePipettesToMoveAtHighPower;
            _wayPointsFrom = wayPointsFrom;
            _wayPointsStopAt = wayPointsStopAt;

            // The path file is read here at construction, so a missing or unparseable file makes
            // the constructor throw. RunAsync reads it again, so this tool type reflects the file
            // as it was at construction time.
            var firstWayPoint = GetPipettePathData().WayPoints
                .Where(_ => _.IsNotDisabled && _.PathName == pathName)
                .OrderBy(_ => _.Order)
                .FirstOrDefault();
            // A first way point of any other tool type, and a path with no enabled way points at
            // all, both yield the single-channel pipette.
            InitialToolType = firstWayPoint?.PipetteToolType == PipetteToolType.AmbientPipette8Channel
                ? ToolType.AmbientPipette8Channel
                : ToolType.AmbientPipette;
        }

        /// <summary>
        /// Gets <see cref="PipettePathData"/> contained in the <see cref="Paths.PipettePathData"/> file.
        /// </summary>
        /// <returns>Instance of <see cref="PipettePathData"/>.</returns>
        /// <exception cref="T:System.InvalidOperationException"/>
        /// <exception cref="T:System.Exception"/>
        private PipettePathData GetPipettePathData()
        {
            // Checked first so that a missing file gives a message naming the expected path
            // instead of a raw IO exception from the read.
            if(!System.IO.File.Exists(Paths.PipettePathData))
            {
                throw new InvalidOperationException($"Incorrect file path. Attempt to load file:\n" + Paths.PipettePathData);
            }
            else
            {
                _logger.Info($"Read Pipette Protocol file: {Paths.PipettePathData}");
            }
            // The whole file is read as text and parsed; a null from Parse becomes an exception
            // whose message carries the entire file text.
            var jsonData = System.IO.File.ReadAllText(Paths.PipettePathData);
            var pppd = PipettePathData.Parse(jsonData);
            if(pppd == null)
            {
                throw new Exception("Unable to load pipette path from: " + jsonData);
            }
            return pppd;
        }

        /// <summary>
        /// Execute Orchestration.
        /// </summary>
        public override void Execute()
        {
            try
            {
                // The token source exists only to stop the optional monitor loop; it is cancelled
                // after the walk has finished.
                using(var cancellationTokenSource = new CancellationTokenSource())
                {
                    var cancelPipetteIdleMonitoringToken = cancellationTokenSource.Token;
                    if(_idleMonitor)
                    {
                        // The task is started and not awaited. CancellationToken.None means
                        // Task.Run itself is never cancelled; the loop inside checks the captured
                        // token instead.
                        Task.Run(async () =>
                        {
                            var server = "10.10.54.113";
                            var port = 26; //clock port 26 to read out values

                            TcpClient client = new TcpClient();
                            await client.ConnectAsync(server, port);
                            var stream = client.GetStream();
                            var output = new StreamReader(stream);

                            // Polls DataAvailable rather than blocking on ReadLineAsync, so the
                            // cancellation check runs at least once every 100 ms while no data
                            // arrives.
                            while(!cancelPipetteIdleMonitoringToken.IsCancellationRequested)
                            {
                                if(stream.DataAvailable)
                                {
                                    _logger.Debug($"ComOutput: {await output.ReadLineAsync()}");
                                }
                                else
                                {
                                    await Task.Delay(100);
                                }
                            }
                        }, CancellationToken.None);
                    }

                    // Blocks the caller until the whole walk, nested paths included, has
                    // completed. Because Wait wraps failures, exceptions from the walk reach the
                    // catch below as AggregateException.
                    RunAsync().Wait(CancellationToken.None);
                    if(_idleMonitor)
                    {
                        // Cancelled only after a successful walk; when RunAsync throws this is
                        // skipped and the source is simply disposed by the using block.
                        cancellationTokenSource.Cancel();
                    }
                }
            }
            catch(Exception exc)
            {
                // Every failure, whether from loading, configuring or any way point, ends here: it
                // is logged, raised as an OrchestrationException, the status becomes Faulted and
                // an error event is sent.
                _logger.Error($"Orchestration failed to {nameof(Execute)}", exc);
                FireOnExceptionThrown(new OrchestrationException(this, exc.Message));
                Status = OrchestratalStatus.Faulted;
                // Wait produces an AggregateException, so its inner messages are joined one per
                // line; those already carry the step-specific text built in
                // FollowPipettePathAsync.
                if(exc is AggregateException ae)
                {
                    var message = string.Join(Environment.NewLine, ae.InnerExceptions.Select(_ => _.Message));
                    _eventSender.SendEvent(message,
                        BabEvent.SeverityLevel.Error);
                }
                else
                {
                    _eventSender.SendEvent(exc.Message,
                        BabEvent.SeverityLevel.Error);
                }
            }
        }

        /// <summary>
        /// Returns true, with a sentence naming the bay, when the mounted tool would hit a tool
        /// stored in a bay while working at the tip station. It returns false with an empty
        /// explanation when no tool is mounted or no bay intersects.
        /// </summary>
        private bool TryIsToolAndBayPairNotAllowedToCollide(TipStation tipStation, out string explanation)
        {
            explanation = string.Empty;
            var tool = Robot.Robot.CurrentTool(false);
            if(tool == null)
            {
                return false;
            }
            if(!ToolAndBayBoundsChecker.TryGetIntersectingStoredTool(tool, tipStation, Robot.Robot.PhysicalProvider, out var storageBay))
            {
                return false;
            }
            var storedTool = storageBay.ToolHolder.CurrentTool(false);
            // The bay number is shown one-based, so the bay with Number 0 reads as bay 1.
            explanation = $"Storage bay {storageBay.Number + 1} holds {storedTool.ToolType} which would collide with {tipStation.Name}.";
            return true;
        }

        /// <summary>
        /// Executes the orchestration asynchronously.
        /// </summary>
        /// <returns>Instance of <see cref="Task"/>.</returns>
        /// <exception cref="T:System.InvalidOperationException"/>
        /// <exception cref="T:System.ArgumentOutOfRangeException"/>
        /// <exception cref="T:System.ArgumentNullException"/>
        /// <exception cref="T:System.Exception"/>
        private async Task RunAsync()
        {
            // Steps run in a fixed order: load the path, load microplates and tip stations, enable
            // collision detection and set the calibration state, wait, configure the mounted
            // pipette, walk the path, then restore state. When any step throws, the restoring
            // steps are skipped and Execute sets Faulted.
            Status = OrchestratalStatus.Executing;
            var ppd = GetPipettePathData();
            // Only the first path with exactly this name is used; when there is none,
            // KeyNotFoundException is thrown with the name appended to the message.
            var path = ppd.Paths.FirstOrDefault(InvariantPathFilter);
            if(path == null)
            {
                throw new KeyNotFoundException(Resources.SystemMultilingual.This_is_not_a_valid_path_For_specified_path_to_follow + _pathName);
            }
            // Microplates and tip stations are loaded once, and the same lists are passed through
            // every recursive call, so tips taken inside a nested path stay taken for the rest of
            // the run.
            var microPlates = MicroplateData.GetMicroplates();
            var tipStations = TipStationData.GetTipStations();
            Robot.PrepareToMove();
            Robot.SetCollisionDetection(true);
            Robot.PrintState = PrintStates.Calibration;
            Robot.StepDescription = Resources.SystemMultilingual.Configuring_pipette;

            // A fixed 1.5 second pause comes before the mounted tool is read and the pipette is
            // configured.
            await Task.Delay(1500);
            var tool = Robot.Robot.CurrentTool(false);
            if(tool == null)
            {
                throw new Exception(Resources.SystemMultilingual.No_tool_is_currently_loaded_Please_verify_tool_is_loaded_Then_re_try);
            }
            // The controller that gets configured is chosen by the tool physically mounted, not by
            // InitialToolType; any other tool type throws NotSupportedException.
            switch(tool.ToolType)
            {
                case ToolType.AmbientPipette:
                    await _ambientPipetteController.ConfigurePipetteAsync();
                    break;
                case ToolType.AmbientPipette8Channel:
                    await _ambientPipetteController8Channel.ConfigurePipetteAsync();
                    break;
                default:
                    throw new NotSupportedException(string.Format(ExceptionMessages.unable_to_handle_case_for_x_tool_, InitialToolType));
            }
            // Top-level call: a null previous tells FollowPipettePathAsync to apply the Order
            // range and to treat this path as the one being walked.
            await FollowPipettePathAsync(path, null, ppd, microPlates, tipStations);
            Robot.SetCollisionDetection(false);
            Robot.StepDescription = string.Empty;
            Robot.PrintState = PrintStates.Ready;
            Status = OrchestratalStatus.Finished;
        }

        /// <summary>
        /// Passed as a method group to FirstOrDefault; string == compares ordinally and is
        /// case-sensitive.
        /// </summary>
        private bool InvariantPathFilter(PipettePath path)
        {
            return path.Name == _pathName;
        }

        /// <summary>
        /// Gets instance of <see cref="IPipetteController"/> based on specified <see cref="PipetteToolType"/>.
        /// </summary>
        /// <param name="toolType">Instance of <see cref="PipetteToolType"/>.</param>
        /// <returns>Instance of <see cref="IPipetteController"/>.</returns>
        /// <exception cref="T:System.ArgumentOutOfRangeException"/>
        private IPipetteController GetPipetteController(PipetteToolType toolType, PipetteAction action)
        {
            // The mounted tool is read on every call and checked against the tool the way point
            // asks for, so a step meant for the other pipette fails before any liquid handling. A
            // mismatch is logged, shown as the step description and thrown as
            // NotSupportedException; the action only feeds the messages.
            var tool = _physicalProvider.Robot.CurrentTool(false).ToolType;
            switch(toolType)
            {
                case PipetteToolType.AmbientPipette:
                    if(tool != ToolType.AmbientPipette)
                    {
                        var exc = $"Protocol wants to {action} with single channel, but {tool.DescriptionAttr()} is stored.";
                        _logger.Error(exc);
                        Robot.StepDescription = exc;
                        throw new NotSupportedException(exc);
                    }
                    return _ambientPipetteController;
                case PipetteToolType.AmbientPipette8Channel:
                    if(tool != ToolType.AmbientPipette8Channel)
                    {
                        var exc = $"Protocol wants to {action} with 8 channel, but {tool.DescriptionAttr()} is stored.";
                        _logger.Error(exc);
                        Robot.StepDescription = exc;
                        throw new NotSupportedException(exc);
                    }
                    return _ambientPipetteController8Channel;
                // Way point tool types other than the two pipettes throw; this message names
                // InitialToolType rather than the way point's own tool type.
                default:
                    throw new NotSupportedException($"Unable to identify {nameof(PipetteToolType)}: {InitialToolType} for following {nameof(PipettePath)}: {action}.");
            }
        }

        /// <summary>
        /// Walks one path's way points in Order and performs each action. When previous is null
        /// this is the top-level call: current's way points are used with the Order range, and
        /// previous is set to current. Otherwise previous is a path followed from a way point and
        /// its way points run without the range, while current is passed down unchanged to every
        /// nested level. The path being walked is the one that pair names in the logs.
        /// </summary>
        private async Task FollowPipettePathAsync(PipettePath current, PipettePath previous, PipettePathData pppd, List<Microplate> microPlates, List<TipStation> tipStations)
        {
            PipetteWayPoint[] orderedWayPoints;
            if(previous == null)
            {
                orderedWayPoints = pppd.WayPoints.Where(_ => _.IsNotDisabled && _.PathName == current.Name).OrderBy(_ => _.Order).ToArray();
                if(_wayPointsFrom != null)
                {
                    // Range filters work on Order values, not array positions: Orders 1 to 10 with
                    // a lower bound of 4 leave Orders 4 to 10.
                    orderedWayPoints = orderedWayPoints.Where(_ => _.Order >= _wayPointsFrom).ToArray();
                }
                if(_wayPointsStopAt != null)
                {
                    orderedWayPoints = orderedWayPoints.Where(_ => _.Order <= _wayPointsStopAt).ToArray();
                }
                previous = current;
            }
            else
            {
                // Nested calls arrive here and take the followed path's enabled way points in
                // Order, with no range applied.
                orderedWayPoints = pppd.WayPoints.Where(_ => _.IsNotDisabled && _.PathName == previous.Name).OrderBy(_ => _.Order).ToArray();
            }
            //get pair
            var pair = previous;
            // The tracked pose starts at the arm's actual position; Move way points compare their
            // target against it to decide whether translation or rotation is needed.
            var position = Robot.GetFullPositionAsSixAxisPoint(1);
            _logger.Info($"Starting to follow {pair.Name} from position: {position}");
            var currentPosition3d = new Point3d(position.XYZ.X, position.XYZ.Y, position.XYZ.Z);
            var currentUVWPoint = new Point3d(position.UVW.U, position.UVW.V, position.UVW.W);
            // Retry budget shared by the two conditional tip-check actions within this call; -1
            // means not yet set. Each nested call starts with its own budget.
            var currentRepetition = -1;

            // The mounted tool is read once per call; the discard step picks its motion from it
            // and several error messages name it.
            var tool = _physicalProvider.Robot.CurrentTool(false).ToolType;
            // The loop index is an ordinary for variable, so the conditional tip checks can
            // restart the path by setting it to -1.
            for(var wayPointIx = 0; wayPointIx < orderedWayPoints.Length; wayPointIx++)
            {
                var wayPoint = orderedWayPoints[wayPointIx];
                var isContinuousMove = false;
                // When a Move is followed directly by another Move, the first becomes a
                // continuous-path move so the arm blends into the next motion. The last way point,
                // and any Move followed by another action, use a stopping move: Move, Move,
                // Aspirate gives a continuous first move and a stopping second one.
                if(wayPointIx < orderedWayPoints.Length - 1)
                {
                    var nextWayPoint = orderedWayPoints[wayPointIx + 1];
                    if(wayPoint.Action == PipetteAction.Move && nextWayPoint.Action == PipetteAction.Move)
                    {
                        isContinuousMove = true;
                    }
                }
                _logger.Info($"_________State: {pair.Name} : {wayPoint.Name} : {wayPoint.Action} : {wayPoint.PipetteToolType.DescriptionAttr()}");
                Robot.StepDescription = $"{wayPoint.PipetteToolType.DescriptionAttr()}: {pair.Name} : {wayPoint.Name}";
                switch(wayPoint.Action)
                {
                    // Skipped with no action beyond the state line logged above; because its
                    // action is not Move, it also ends a run of continuous moves.
                    case PipetteAction.NoAction:
                        continue;
                    // Handled by calling InitializeAndHomePipetteAsync on the controller for the
                    // way point's tool.
                    case PipetteAction.AspirateAllInPipette:
                        try
                        {
                            await GetPipetteController(wayPoint.PipetteToolType, wayPoint.Action).InitializeAndHomePipetteAsync();
                        }
                        catch(Exception exc)
                        {
                            // Each catch builds a new Exception from a step-specific prefix and
                            // the inner message; the original exception is not attached, so only
                            // its message survives to Execute.
                            var message = "Failed to aspirate all in pipette: " + exc.Message + ExceptionMessages.PipetteService;
                            _logger.Error(message);
                            throw new Exception(message);
                        }

                        break;
                    case PipetteAction.DispenseAllInPipette:
                        try
                        {
                            await GetPipetteController(wayPoint.PipetteToolType, wayPoint.Action).PipetteDispenseAllAsync();
                        }
                        catch(Exception exc)
                        {
                            var message = "Failed to dispense all in pipette: " + exc.Message + ExceptionMessages.PipetteService;
                            _logger.Error(message);
                            throw new Exception(message);
                        }
                        break;
                    case PipetteAction.Aspirate:
                        // A Rate of 0 counts as unset and becomes 2, which the log gives in
                        // microlitres per second; the same default applies to every rate-taking
                        // action in this method.
                        var aspirateRate = wayPoint.Rate == 0 ? 2 : wayPoint.Rate;
                        try
                        {
                            _logger.Info($"FollowPathOrchestration: {pair.Name} : {wayPoint.Name} : aspirating {wayPoint.Volume} microlitres at {aspirateRate} microlitres per second.");
                            var pipetteController = GetPipetteController(wayPoint.PipetteToolType, wayPoint.Action);
                            // The rate is set on the controller first; after a 50 ms pause the
                            // transfer is called with that same rate and the way point's Volume.
                            await pipetteController.SetPipettingRateAsync(aspirateRate);
                            await Task.Delay(50);
                            await pipetteController.RetryPipetteAspirateAsync(aspirateRate, wayPoint.Volume);
                        }
                        catch(Exception exc)
                        {
                            var message = $"Failed to aspirate: {wayPoint.Volume} microlitres at {aspirateRate} microlitres per second. {exc.Message}";
                            _logger.Error(message);
                            throw new Exception(message);
                        }
                        break;
                    case PipetteAction.Dispense:
                        var dispenseRate = wayPoint.Rate == 0 ? 2 : wayPoint.Rate;
                        try
                        {
                            _logger.Info($"FollowPathOrchestration: {pair.Name} : {wayPoint.Name} : aspirating {wayPoint.Volume} microlitres at {dispenseRate} microlitres per second.");
                            var pipetteController = GetPipetteController(wayPoint.PipetteToolType, wayPoint.Action);
                            await pipetteController.SetPipettingRateAsync(dispenseRate);
                            await Task.Delay(50);
                            await pipetteController.RetryPipetteDispenseAsync(dispenseRate, wayPoint.Volume);
                        }
                        catch(Exception exc)
                        {
                            var message = $"Failed to dispense: {wayPoint.Volume} microlitres at {dispenseRate} microlitres per second. {exc.Message}";
                            _logger.Error(message);
                            throw new Exception(message);
                        }
                        break;
                    // Repeats an aspirate and then a dispense of the same volume, waiting for idle
                    // after each one, RepetitionCount times; zero or negative counts run once. A
                    // RepetitionCount of 3 gives three full cycles.
                    case PipetteAction.DispenseAndWaitForIdle:
                        var dispenseWaitRate = wayPoint.Rate == 0 ? 2 : wayPoint.Rate;
                        try
                        {
                            var repetitionCount = wayPoint.RepetitionCount;
                            if(repetitionCount <= 0)
                            {
                                repetitionCount = 1;
                            }

                            _logger.Info($"FollowPathOrchestration: {pair.Name} : {wayPoint.Name} : aspirating {wayPoint.Volume} microlitres at {dispenseWaitRate} microlitres per second.");
                            var pipetteController = GetPipetteController(wayPoint.PipetteToolType, wayPoint.Action);
                            await pipetteController.SetPipettingRateAsync(dispenseWaitRate);
                            await Task.Delay(50);
                            for(int ctr = 0; ctr < repetitionCount; ctr++)
                            {
                                await pipetteController.RetryPipetteAspirateAsync(dispenseWaitRate, wayPoint.Volume);
                                await pipetteController.WaitForPipetteIdleAsync();
                                await pipetteController.RetryPipetteDispenseAsync(dispenseWaitRate, wayPoint.Volume);
                                await pipetteController.WaitForPipetteIdleAsync();
                            }
                        }
                        catch(Exception exc)
                        {
                            var message = $"Failed to dispense: {wayPoint.Volume} microlitres at {dispenseWaitRate} microlitres per second. {exc.Message}";
                            _logger.Error(message);
                            throw new Exception(message);
                        }
                        break;
                    case PipetteAction.MoveLeft:
                        try
                        {

                            // Rocker actions look up the stage by exact RockerStageName; an
                            // unknown name throws ArgumentOutOfRangeException, which the catch
                            // below rewraps with the rocker-specific message.
                            var rockerStage = _physicalProvider.RockerStages.FirstOrDefault(_ => _.Name == wayPoint.RockerStageName);
                            if(rockerStage == null)
                            {
                                throw new ArgumentOutOfRangeException(nameof(wayPoint.RockerStageName), $"{wayPoint.RockerStageName} is not configured.");
                            }
                            // Each rocker move is awaited, so the next way point starts only after
                            // the stage has finished.
                            await rockerStage.MoveLeft();
                        }
                        catch(Exception exc)
                        {
                            var message = "Failed to move rocker left: " + exc.Message + ExceptionMessages.PipetteService;
                            _logger.Error(message);
                            throw new Exception(message);
                        }
                        break;
                    case PipetteAction.MoveLevel:
                        try
                        {
                            var rockerStage = _physicalProvider.RockerStages.FirstOrDefault(_ => _.Name == wayPoint.RockerStageName);
                            if(rockerStage == null)
                            {
                                throw new ArgumentOutOfRangeException(nameof(wayPoint.RockerStageName), $"{wayPoint.RockerStageName} is not configured.");
                            }
                            await rockerStage.MoveLevel();
                        }
                        catch(Exception exc)
                        {
                            var message = "Failed to move rocker level: " + exc.Message + ExceptionMessages.PipetteService;
                            _logger.Error(message);
                            throw new Exception(message);
                        }
                        break;
                    case PipetteAction.MoveRight:
                        try
                        {
                            var rockerStage = _physicalProvider.RockerStages.FirstOrDefault(_ => _.Name == wayPoint.RockerStageName);
                            if(rockerStage == null)
                            {
                                throw new ArgumentOutOfRangeException(nameof(wayPoint.RockerStageName), $"{wayPoint.RockerStageName} is not configured.");
                            }
                            await rockerStage.MoveRight();
                        }
                        catch(Exception exc)
                        {
                            var message = "Failed to move rocker right: " + exc.Message + ExceptionMessages.PipetteService;
                            _logger.Error(message);
                            throw new Exception(message);
                        }
                        break;
                    case PipetteAction.Rock:
                        try
                        {

                            var rockerStage = _physicalProvider.RockerStages.FirstOrDefault(_ => _.Name == wayPoint.RockerStageName);
                            if(rockerStage == null)
                            {
                                throw new ArgumentOutOfRangeException(nameof(wayPoint.RockerStageName), $"{wayPoint.RockerStageName} is not configured.");
                            }
                            // Duration is cast to float and passed as the rocking time; the
                            // failure message labels it in seconds.
                            await rockerStage.Rock((float)wayPoint.Duration);
                        }
                        catch(Exception exc)
                        {
                            var message = $"Failed to rock {(float)wayPoint.Duration} seconds: {exc.Message}";
                            _logger.Error(message);
                            throw new Exception(message);
                        }
                        break;
                    // Detaches the tip through the controller for the way point's tool, without
                    // any arm motion.
                    case PipetteAction.PipetteDetachTip:
                        try
                        {

                            await GetPipetteController(wayPoint.PipetteToolType, wayPoint.Action).DetachTip();
                        }
                        catch(Exception exc)
                        {
                            var message = "Failed to detach pipette tip: " + exc.Message + ExceptionMessages.PipetteService;
                            _logger.Error(message);
                            throw new Exception(message);
                        }
                        break;
                    // Waits until the controller reports idle, so the following way points run
                    // only after the current pipette motion has ended.
                    case PipetteAction.WaitForTipIdle:
                        try
                        {

                            await GetPipetteController(wayPoint.PipetteToolType, wayPoint.Action).WaitForPipetteIdleAsync();
                        }
                        catch(Exception exc)
                        {
                            var message = "Failed to wait for wait: " + exc.Message + ExceptionMessages.PipetteService;
                            _logger.Error(message);
                            throw new Exception(message);
                        }
                        break;
                    // Follows another path in full and then continues with this path's next way
                    // point.
                    case PipetteAction.FollowPipettePath:
                        {
                            try
                            {
                                if(wayPoint.PathToFollow == null)
                                {
                                    throw new InvalidOperationException($"{wayPoint.Name} with {wayPoint.Action}(s) requires a {nameof(PipettePath)} to be defined {wayPoint.PipetteToolType.DescriptionAttr()}");
                                }
                                // current stays the top path and the followed path becomes
                                // previous, so its way points run without the Order range.
                                await FollowPipettePathAsync(current, wayPoint.PathToFollow, pppd, microPlates, tipStations);
                                //crucial to reset tracked values after switching paths
                                var rePosition = Robot.GetFullPositionAsSixAxisPoint(1);
                                currentPosition3d = rePosition.XYZ;
                                currentUVWPoint = rePosition.UVW.ToPoint3d();
                            }
                            catch(Exception exc)
                            {
                                var message = $"Failed to follow protocol: {wayPoint.PathToFollow?.Name}: {exc.Message}: " + ExceptionMessages.PipetteService;
                                _logger.Error(message);
                                throw new Exception(message);
                            }
                            break;
                        }
                    case PipetteAction.Move:
                        {
                            try
                            {
                                // A Move whose U, V and W are all effectively zero is rejected
                                // before any motion is made.
                                if(Math.Abs(wayPoint.Placement.U) < double.Epsilon && Math.Abs(wayPoint.Placement.V) < double.Epsilon && Math.Abs(wayPoint.Placement.W) < double.Epsilon)
                                {
                                    throw new InvalidOperationException("Way point position cannot have zeroed UVW rotational values: " + wayPoint.Name);
                                }

                                var pathPoint = new Point3d(wayPoint.Placement.X, wayPoint.Placement.Y, wayPoint.Placement.Z);
                                var pathUVWPoint = new Point3d(wayPoint.Placement.U, wayPoint.Placement.V, wayPoint.Placement.W);

                                //gather boolean for move and rotation axis to move
                                var moveAxis = currentPosition3d.NearEqual(pathPoint) == false;
                                var rotationalMove = currentUVWPoint.NearEqual(pathUVWPoint) == false;

                                // Power and speed are applied even when the checks below lead to
                                // no motion.
                                Robot.PowerHigh = _enablePipettesToMoveAtHighPower;

                                ApplySpeedSettings(wayPoint);

                                // A translation sends the full six-axis target, carrying the
                                // rotation with it, so the tracked UVW only changes when the
                                // rotation actually differed.
                                if(moveAxis)
                                {
                                    _logger.Info($"FollowPathOrchestration: move to: {wayPoint.Placement.X}, {wayPoint.Placement.Y}, {wayPoint.Placement.Z} : {wayPoint.Placement.U}, {wayPoint.Placement.V}, {wayPoint.Placement.W}");
                                    if(isContinuousMove)
                                    {
                                        Robot.MoveToPointContinuousPath(new SixAxisPoint(pathPoint, pathUVWPoint), 1);
                                    }
                                    else
                                    {
                                        Robot.MoveToPoint(new SixAxisPoint(pathPoint, pathUVWPoint), 1);
                                    }
                                    currentPosition3d = pathPoint;
                                    if(rotationalMove)
                                    {
                                        currentUVWPoint = pathUVWPoint;
                                    }
                                }
                                else if(rotationalMove)
                                {
                                    // Rotation-only change: the orientation is set in place
                                    // without translating.
                                    _logger.Info($"FollowPathOrchestration: move to: {wayPoint.Placement.U}, {wayPoint.Placement.V}, {wayPoint.Placement.W}");
                                    Robot.SetAbsoluteOrientation((double)pathUVWPoint.X, (double)pathUVWPoint.Y, (double)pathUVWPoint.Z, 1);
                                    currentUVWPoint = pathUVWPoint;
                                }
                            }
                            catch(Exception exc)
                            {
                                var message = "Failed to move to point: " + exc.Message + ExceptionMessages.PipetteService;
                                _logger.Error(message);
                                throw new Exception(message);
                            }

                            break;
                        }
                    // The three microplate actions share one body: check the plate, split its
                    // wells into groups of one per pipette pass, move to each group and run the
                    // operation, and optionally follow a path every few wells.
                    case PipetteAction.MicroplateAspirate:
                    case PipetteAction.MicroplateDispense:
                    case PipetteAction.MicroplateMix:
                        {
                            try
                            {
                                // The plate is found by exact name, must list at least one well
                                // and must allow InitialToolType's form factor.
                                var microplate = microPlates.FirstOrDefault(_ => _.Name == wayPoint.MicroplateName);
                                if(microplate == null)
                                {
                                    throw new KeyNotFoundException($"Microplate {wayPoint.MicroplateName} is not configured.");
                                }
                                if(microplate.Wells.Count == 0)
                                {
                                    throw new InvalidOperationException($"Microplate {microplate.Name} contains zero wells.");
                                }
                                if(!microplate.IsAllowedToolFormFactor(InitialToolType))
                                {
                                    throw new InvalidOperationException($"Microplate {microplate.Name} does not allow tool {InitialToolType.FriendlyName()}");
                                }

                                string operationName;
                                switch(wayPoint.Action)
                                {
                                    case PipetteAction.MicroplateAspirate:
                                        operationName = "aspirate";
                                        break;
                                    case PipetteAction.MicroplateDispense:
                                        operationName = "dispense";
                                        break;
                                    case PipetteAction.MicroplateMix:
                                        operationName = "mix";
                                        break;
                                    default:
                                        throw new ArgumentOutOfRangeException(nameof(wayPoint.Action), $"Unable to handle {wayPoint.Action}.");
                                }

                                var wellsSinceLastPath = 0;
                                // Wells are sorted ascending, so grouping and the consecutive
                                // check work in index order whatever order the plate stores them
                                // in.
                                var orderedWells = microplate.Wells.OrderBy(_ => _).ToList();
                                var wellCount = orderedWells.Count();
                                var pipetteController = GetPipetteController(wayPoint.PipetteToolType, wayPoint.Action);
                                // The channel count sets the group size: one well per pass for one
                                // channel, a whole row or column for more.
                                var channelCount = pipetteController.NumberOfPipetteChannels();
                                _logger.Info($"Microplate {microplate.Name}: " + $"{channelCount} channel(s) for {wellCount} well(s).");

                                // The number of groups is wellCount / channelCount with integer
                                // division. With one channel every well is a group; 96 wells with
                                // 8 channels give 12 groups, while 20 wells with 8 channels give 2
                                // groups and the remaining 4 wells are not visited.
                                for(var wellGroup = 0; wellGroup < wellCount / channelCount; wellGroup++)
                                {
                                    IList<int> wellIndexes;
                                    if(channelCount == 1)
                                    {
                                        // With one channel, group g is simply the g-th well of the
                                        // sorted list.
                                        wellIndexes = orderedWells.Skip(wellGroup).Take(channelCount).ToList();
                                    }
                                    else if(channelCount > 1)
                                    {
                                        // When the channels span the columns, each group is
                                        // ColumnCount entries further on in the sorted list and must
                                        // be 8 consecutive indexes. For example, with 8 columns,
                                        // 12 rows and group 2, the group skips 16 wells and
                                        // expects indexes such as 16 to 23.
                                        if(microplate.ColumnCount == channelCount)
                                        {
                                            wellIndexes = orderedWells.Skip(wellGroup * microplate.ColumnCount).Take(channelCount).ToList();
                                            var expectedWells = Enumerable.Range(wellIndexes.First(), wellIndexes.Count());
                                            if(!wellIndexes.SequenceEqual(expectedWells))
                                            {
                                                throw new InvalidOperationException($"{wayPoint.Action}: well indexes {string.Join(",", wellIndexes)} of {microplate.Name} are not consecutive, expected {string.Join(",", expectedWells)}. {tool.FriendlyName()} requires consecutive wells.");
                                            }
                                        }
                                        else if(microplate.RowCount == channelCount)
                                        {
                                            // When rows equal channels, the g-th sorted well
                                            // starts a column and the channels sit ColumnCount
                                            // apart. With 8 rows, 12 columns and first well 3, the
                                            // column is 3, 15, 27 and so on up to 87.
                                            var firstWell = orderedWells.Skip(wellGroup).Take(1).First();
                                            var columnWells = new List<int>();
                                            for(var ctr = 0; ctr < channelCount; ctr++)
                                            {
                                                var index = firstWell + (ctr * microplate.ColumnCount);
                                                columnWells.Add(index);
                                            }

                                            // Every index of that column must appear in the
                                            // plate's well list; the missing ones are listed in
                                            // the error.
                                            var missingWells = new List<int>();
                                            for(var ctr = 0; ctr < channelCount; ctr++)
                                            {
                                                if(!orderedWells.Contains(columnWells[ctr]))
                                                {
                                                    missingWells.Add(columnWells[ctr]);
                                                }
                                            }
                                            if(missingWells.Any())
                                            {
                                                throw new InvalidOperationException($"{wayPoint.Action}: microplate {microplate.Name} does not contain wells {string.Join(",", columnWells)}, missing {string.Join(",", missingWells)}. {tool.FriendlyName()} requires a full column.");
                                            }
                                            wellIndexes = columnWells;
                                        }
                                        else
                                        {
                                            // Plates whose row and column counts both differ from
                                            // the channel count cannot be served by a multichannel
                                            // pipette.
                                            throw new NotSupportedException($"Unable to handle microplate {wayPoint.MicroplateName} : {channelCount} channels with {microplate.RowCount} rows and {microplate.ColumnCount} columns; rows or columns must equal {channelCount}.");
                                        }
                                    }
                                    else
                                    {
                                        throw new NotSupportedException($"Unable to handle microplate {wayPoint.MicroplateName} : {channelCount} channels.");
                                    }

                                    var wellIndexCount = wellIndexes.Count();
                                    var wellIndexesText = string.Join(",", wellIndexes);
                                    foreach(var wellIndex in wellIndexes)
                                    {
                                        // Indexes at or past RowCount × ColumnCount only log a
                                        // warning, and processing continues; on an 8 × 12 plate,
                                        // index 96 and above warn.
                                        var actualWellCount = microplate.RowCount * microplate.ColumnCount;
                                        if(wellIndex >= actualWellCount)
                                        {
                                            if(wellIndexCount == 1)
                                            {
                                                _logger.Warn($"Well index {wellIndex} of {microplate.Name} exceeds well count {actualWellCount}.");
                                            }
                                            else if(wellIndexCount > 1)
                                            {
                                                _logger.Warn($"Well index {wellIndex} of {microplate.Name} exceeds well count {actualWellCount}." + " Wells: " + wellIndexesText + ".");
                                            }
                                        }
                                    }

                                    // With per-well volumes, a group whose wells have no volume
                                    // entries, or only zero volumes, is skipped before any motion
                                    // and does not count toward wellsSinceLastPath.
                                    if(wayPoint.IsVolumeVarying)
                                    {
                                        var wellVolumes = wayPoint.WellVolumes.Where(_ => wellIndexes.Contains(_.WellIndex));
                                        if(wellVolumes == null || !wellVolumes.Any() || wellVolumes.All(_ => _.Volume == 0))
                                        {
                                            continue;
                                        }
                                    }

                                    Point3d wellLocation;
                                    if(channelCount == 1)
                                    {
                                        var firstWellIndex = wellIndexes.First();
                                        // Row-major index: row = floor(index / ColumnCount) and
                                        // col is the remainder. With 12 columns, index 27 gives
                                        // row 2, col 3.
                                        var row = Math.Floor((double)firstWellIndex / microplate.ColumnCount);
                                        var col = Math.Floor(firstWellIndex - (row * microplate.ColumnCount));
                                        // A 1 × 1 plate uses the taught first well position
                                        // directly.
                                        if(microplate.RowCount == 1 && microplate.ColumnCount == 1)
                                        {
                                            wellLocation = new Point3d(microplate.FirstWellLocation.XYZ.X, microplate.FirstWellLocation.XYZ.Y, microplate.FirstWellLocation.XYZ.Z);
                                        }
                                        else if(microplate.RowCount == 1 || microplate.ColumnCount == 1)
                                        {
                                            // A single row or column is interpolated along the
                                            // line from first to last well over max(RowCount,
                                            // ColumnCount) steps, after checking that both taught
                                            // orientations agree.
                                            ValidateSameOrientation(microplate.FirstWellLocation.UVW, microplate.LastWellLocation.UVW);
                                            var maxCalc = microplate.RowCount > microplate.ColumnCount ? microplate.RowCount : microplate.ColumnCount;
                                            wellLocation = Point3d.PointOnLine(microplate.FirstWellLocation.XYZ, microplate.LastWellLocation.XYZ, maxCalc, firstWellIndex);
                                        }
                                        else
                                        {
                                            // A full grid takes its position from the plane
                                            // through the first well, the first row's last well
                                            // and the last well, indexed by row and column; all
                                            // three taught orientations must agree.
                                            ValidateSameOrientation(microplate.FirstWellLocation.UVW, microplate.FirstRowLastWellLocation.UVW, microplate.LastWellLocation.UVW);
                                            wellLocation = Point3d.PointOnPlane(microplate.FirstWellLocation.XYZ,
                                                microplate.FirstRowLastWellLocation.XYZ,
                                                microplate.LastWellLocation.XYZ,
                                                microplate.RowCount, microplate.ColumnCount,
                                                row, col);
                                        }
                                    }
                                    else if(channelCount > 1)
                                    {
                                        // Multichannel groups are placed along the first-to-last
                                        // well line: a group spanning the columns at its row step
                                        // out of RowCount, a group spanning the rows at its column
                                        // step out of ColumnCount.
                                        if(microplate.ColumnCount == wellIndexes.Count())
                                        {
                                            ValidateSameOrientation(microplate.FirstWellLocation.UVW, microplate.LastWellLocation.UVW);
                                            var rowIndex = wellIndexes.First() / microplate.RowCount;
                                            wellLocation = Point3d.PointOnLine(microplate.FirstWellLocation.XYZ, microplate.LastWellLocation.XYZ, microplate.RowCount, rowIndex);
                                        }
                                        else if(microplate.RowCount == wellIndexes.Count())
                                        {
                                            ValidateSameOrientation(microplate.FirstWellLocation.UVW, microplate.LastWellLocation.UVW);
                                            // The column step is the first index modulo
                                            // ColumnCount; with 12 columns, the group starting at
                                            // well 3 sits at step 3 of 12.
                                            var columnIndex = wellIndexes.First() % microplate.ColumnCount;
                                            wellLocation = Point3d.PointOnLine(microplate.FirstWellLocation.XYZ, microplate.LastWellLocation.XYZ, microplate.ColumnCount, columnIndex);
                                        }
                                        else
                                        {
                                            throw new InvalidOperationException($"Microplate {microplate.Name}: " + $"{microplate.ColumnCount} columns and {microplate.RowCount} rows do not fit the pipette channels.");
                                        }
                                    }
                                    else
                                    {
                                        throw new NotSupportedException($"Unable to handle {wayPoint.Action} " + $"with {channelCount} channels.");
                                    }

                                    // The approach point is the well position raised by
                                    // ApproachDistance in Z; both points use the first well's
                                    // taught orientation.
                                    var approachWellPoint = new SixAxisPoint(new Point3d(wellLocation.X, wellLocation.Y, wellLocation.Z + microplate.ApproachDistance), microplate.FirstWellLocation.UVW);
                                    _logger.Info($"FollowPathOrchestration: move to: {approachWellPoint}");
                                    var wellPoint = new SixAxisPoint(wellLocation, microplate.FirstWellLocation.UVW);
                                    _logger.Info($"FollowPathOrchestration: move to {operationName} point: {wellPoint}");

                                    Robot.PowerHigh = _enablePipettesToMoveAtHighPower;
                                    ApplySpeedSettings(wayPoint);

                                    // The arm goes to the approach point and then down to the
                                    // well, waiting out each move, so the tip enters the well
                                    // vertically.
                                    Robot.MoveToPoint(approachWellPoint, 1);
                                    Robot.WaitForStop();
                                    Robot.MoveToPoint(wellPoint, 1);
                                    Robot.WaitForStop();

                                    var rate = wayPoint.Rate == 0 ? 2 : wayPoint.Rate;
                                    double volume;
                                    // With per-well volumes, all entries for the group must hold
                                    // the same volume because every channel moves one amount;
                                    // entries of 10, 10 and 12 for one group throw.
                                    if(wayPoint.IsVolumeVarying)
                                    {
                                        var wellVolumes = wayPoint.WellVolumes.Where(_ => wellIndexes.Contains(_.WellIndex));
                                        if(wellVolumes == null || !wellVolumes.Any())
                                        {
                                            if(wellIndexCount == 1)
                                            {
                                                throw new InvalidOperationException("No volume defined for well: " + wellIndexesText);
                                            }
                                            if(wellIndexCount > 1)
                                            {
                                                throw new InvalidOperationException("No volume defined for wells: " + wellIndexesText);
                                            }
                                        }
                                        var firstWellVolume = wellVolumes.First();
                                        if(wellVolumes.All(_ => _.Volume == firstWellVolume.Volume))
                                        {
                                            volume = firstWellVolume.Volume;
                                        }
                                        else
                                        {
                                            throw new InvalidOperationException("Volumes of wells " + wellIndexesText + " must be equal.");
                                        }
                                    }
                                    else
                                    {
                                        volume = wayPoint.Volume;
                                    }

                                    if(wellIndexCount == 1)
                                    {
                                        _logger.Info($"Well {wellIndexes.First()}: {operationName} {volume} microlitres at {rate} microlitres per second.");
                                    }
                                    else if(wellIndexCount > 1)
                                    {
                                        _logger.Info($"Wells {wellIndexesText}: {operationName} {volume} microlitres at {rate} microlitres per second.");
                                    }

                                    // Aspirate and dispense each set the rate, pause 50 ms,
                                    // transfer and wait for idle. Mix repeats an aspirate and a
                                    // dispense RepetitionCount times, at least once.
                                    switch(wayPoint.Action)
                                    {
                                        case PipetteAction.MicroplateAspirate:
                                            await pipetteController.SetPipettingRateAsync(rate);
                                            await Task.Delay(50);
                                            await pipetteController.RetryPipetteAspirateAsync(rate, volume);
                                            await pipetteController.WaitForPipetteIdleAsync();
                                            break;
                                        case PipetteAction.MicroplateDispense:
                                            await pipetteController.SetPipettingRateAsync(rate);
                                            await Task.Delay(50);
                                            await pipetteController.RetryPipetteDispenseAsync(rate, volume);
                                            await pipetteController.WaitForPipetteIdleAsync();
                                            break;
                                        case PipetteAction.MicroplateMix:
                                            var repetitionCount = wayPoint.RepetitionCount;
                                            if(repetitionCount <= 0)
                                            {
                                                repetitionCount = 1;
                                            }
                                            await pipetteController.SetPipettingRateAsync(rate);
                                            await Task.Delay(50);
                                            for(int ctr = 0; ctr < repetitionCount; ctr++)
                                            {
                                                await pipetteController.RetryPipetteAspirateAsync(rate, volume);
                                                await pipetteController.WaitForPipetteIdleAsync();
                                                await pipetteController.RetryPipetteDispenseAsync(rate, volume);
                                                await pipetteController.WaitForPipetteIdleAsync();
                                            }
                                            break;
                                        default:
                                            throw new ArgumentOutOfRangeException(nameof(wayPoint.Action), $"Unable to handle {wayPoint.Action}.");
                                    }

                                    // Retreats to the approach height after the operation; this
                                    // move is not followed by WaitForStop.
                                    Robot.MoveToPoint(approachWellPoint, 1);

                                    // Counts the groups served and, when enabled, follows
                                    // PathToFollow once every WellCountBetweenFollowingPath of
                                    // them. With a count of 3 the path runs after the 3rd, 6th and
                                    // 9th group; a count of 0 or 1 runs it after every group.
                                    wellsSinceLastPath++;
                                    if(!wayPoint.IsPathFollowedBetweenWells || wellsSinceLastPath < wayPoint.WellCountBetweenFollowingPath)
                                    {
                                        continue;
                                    }
                                    wellsSinceLastPath = 0;
                                    // PathToFollow is required only when a between-wells follow is
                                    // actually due, so a missing path surfaces only at that point.
                                    if(wayPoint.PathToFollow == null)
                                    {
                                        throw new InvalidOperationException($"{wayPoint.Name} with {wayPoint.Action}(s) requires a {nameof(PipettePath)} to be defined {wayPoint.PipetteToolType.DescriptionAttr()}" + " to follow between wells.");
                                    }
                                    await FollowPipettePathAsync(current, wayPoint.PathToFollow, pppd, microPlates, tipStations);
                                }

                                // The tracked pose is re-read after the plate pass, since the arm
                                // moved outside the Move bookkeeping.
                                var readPosition = Robot.GetFullPositionAsSixAxisPoint(1);
                                currentPosition3d = readPosition.XYZ;
                                currentUVWPoint = readPosition.UVW.ToPoint3d();
                            }
                            catch(Exception exc)
                            {
                                // The error text names the microplate operation in words; any
                                // other action falls back to its enum name.
                                var operation = wayPoint.Action.ToString();
                                switch(wayPoint.Action)
                                {
                                    case PipetteAction.MicroplateAspirate:
                                        operation = "aspirate from microplate";
                                        break;
                                    case PipetteAction.MicroplateDispense:
                                        operation = "dispense into microplate";
                                        break;
                                    case PipetteAction.MicroplateMix:
                                        operation = "mix in microplate";
                                        break;
                                }
                                var message = "Failed to " + operation + ": " + exc.Message + ExceptionMessages.PipetteService;
                                _logger.Error(message);
                                throw new Exception(message);
                            }
                            break;
                        }
                    // Tip pick-up checks that the pipette is empty where a sensor exists, picks
                    // tip indexes by the station's pick-up shape, computes the position, descends,
                    // lifts to the bubble point, then removes the used indexes from the station's
                    // tip list and stores the change.
                    case PipetteAction.PipetteInspectTipPickUp:
                        {
                            try
                            {
                                var pipetteController = GetPipetteController(wayPoint.PipetteToolType, wayPoint.Action);
                                var hasSensor = pipetteController.PipetteHasTipSensor();
                                // Without a sensor the empty check is skipped, and a sensor
                                // reading of null counts as no tip.
                                if(hasSensor && await pipetteController.PipetteHasTipAsync() == true)
                                {
                                    throw new InvalidOperationException("Pipette already has a tip.");
                                }

                                //get tip station based on name
                                var tipStation = tipStations.FirstOrDefault(_ => _.Name == wayPoint.TipStationName);
                                if(tipStation == null)
                                {
                                    throw new KeyNotFoundException($"{wayPoint.TipStationName} does not exist.");
                                }

                                //field for collection of indexes to use based on ToolTipOperationShape
                                var indexesToUse = new List<int>();

                                //get pipette channels
                                var pipetteChannelCount = pipetteController.NumberOfPipetteChannels();
                                if(pipetteChannelCount <= 0)
                                {
                                    throw new InvalidOperationException($"Pipette must have at least one channel to pickup tip: {pipetteChannelCount}");
                                }

                                //check that there are tips
                                if(tipStation.Tips.Count == 0)
                                {
                                    throw new InvalidOperationException($"Tip station {tipStation.Name} contains zero tips.");
                                }

                                //check that the pipette can fit the tips
                                if(tipStation.Tips.Count < pipetteChannelCount)
                                {
                                    throw new InvalidOperationException($"Tip station {tipStation.Name} contains too few tips: " + $"{pipetteChannelCount} channels but {tipStation.Tips.Count} tips.");
                                }

                                //determine if tip station would collide
                                if(TryIsToolAndBayPairNotAllowedToCollide(tipStation, out var explanation1))
                                {
                                    throw new InvalidOperationException($"Cannot pick up tips: {explanation1}.");
                                }

                                switch(tipStation.TipPickUpShape)
                                {
                                    case ToolTipOperationShape.SingleTip:
                                        // Single tip takes the lowest channel-count indexes; only
                                        // the first of them positions the pipette.
                                        indexesToUse = tipStation.Tips.OrderBy(_ => _).Take(pipetteChannelCount).ToList();
                                        break;
                                    case ToolTipOperationShape.Row:
                                        // Row shape takes the lowest indexes and requires them to
                                        // be consecutive, such as 0 to 7; a gap like 0, 1, 2, 4
                                        // throws. The error messages show indexes one-based.
                                        indexesToUse = tipStation.Tips.OrderBy(_ => _).Take(pipetteChannelCount).ToList();

                                        //validate indexes are consecutive
                                        var indexesShouldEqualTheseValues = Enumerable.Range(indexesToUse.First(), indexesToUse.Count());
                                        if(!indexesToUse.SequenceEqual(indexesShouldEqualTheseValues))
                                        {
                                            throw new InvalidOperationException($"{wayPoint.Action}: tip indexes {string.Join(",", indexesToUse.Select(_ => _ + 1))} of {tipStation.Name} are not consecutive, expected {string.Join(",", indexesShouldEqualTheseValues.Select(_ => _ + 1))}.{Environment.NewLine}{tool.FriendlyName()} requires consecutive tips.");
                                        }
                                        break;
                                    case ToolTipOperationShape.Column:
                                        // Column shape starts at the lowest tip and steps
                                        // ColumnCount apart per channel; with 12 columns and
                                        // lowest tip 5 the column is 5, 17, 29 and so on up to 89,
                                        // and every one must still be present.
                                        var first = tipStation.Tips.OrderBy(_ => _).First();
                                        var increment = new List<int>();
                                        for(var ctr = 0; ctr < pipetteChannelCount; ctr++)
                                        {
                                            var index = first + (ctr * tipStation.ColumnCount);
                                            increment.Add(index);
                                        }

                                        var expectedIndexesNotFound = new List<int>();
                                        for(var ctr = 0; ctr < pipetteChannelCount; ctr++)
                                        {
                                            var index = increment[ctr];
                                            if(!tipStation.Tips.Contains(increment[ctr]))
                                            {
                                                expectedIndexesNotFound.Add(index);
                                            }
                                        }
                                        var unfoundIndexes = expectedIndexesNotFound.OrderBy(_ => _).ToList();

                                        if(unfoundIndexes.Any())
                                        {
                                            throw new InvalidOperationException($"{wayPoint.Action}: tip station {tipStation.Name} does not contain {string.Join(",", increment.Select(_ => _ + 1))}. These are the indexes {string.Join(",", unfoundIndexes.Select(_ => _ + 1))} missing.{Environment.NewLine}{tool.FriendlyName()} requires a full column of tips.");
                                        }
                                        indexesToUse = increment;
                                        break;
                                    default:
                                        throw new NotSupportedException($"Unable to handle {nameof(ToolTipOperationShape)}: {tipStation.TipPickUpShape}.");
                                }

                                //test that tip map indexes are not greater than the actual tip count
                                var actualTipCount = (tipStation.RowCount * tipStation.ColumnCount);
                                foreach(var mapIndex in indexesToUse)
                                {
                                    if(mapIndex >= actualTipCount)
                                    {
                                        throw new InvalidOperationException($"Tried to access {mapIndex} but tip station {tipStation.Name} has actual tip count: {actualTipCount}");
                                    }
                                    //just log this for geometry math to existing on hand.
                                    var row = Math.Floor((double)mapIndex / tipStation.ColumnCount);
                                    var col = Math.Floor(mapIndex - (row * tipStation.ColumnCount));
                                    _logger.Info($"Tip position index: {mapIndex} found for {tipStation.Name} at row: {(int)row}, col: {(int)col}");
                                }

                                Point3d pipetteTipLocation;
                                switch(tipStation.TipPickUpShape)
                                {
                                    case ToolTipOperationShape.SingleTip:
                                        {
                                            // Uses the same row-major math and line or plane
                                            // interpolation as single-channel microplate wells,
                                            // with the station's taught first, first-row-last and
                                            // last tip positions.
                                            var tipPositionIndex = indexesToUse.First();
                                            var row = Math.Floor((double)tipPositionIndex / tipStation.ColumnCount);
                                            var col = Math.Floor(tipPositionIndex - (row * tipStation.ColumnCount));
                                            if(tipStation.RowCount == 1 && tipStation.ColumnCount == 1)
                                            {
                                                //should be exact
                                                pipetteTipLocation = new Point3d(tipStation.FirstTipLocation.XYZ.X, tipStation.FirstTipLocation.XYZ.Y, tipStation.FirstTipLocation.XYZ.Z);
                                            }
                                            else if(tipStation.RowCount == 1 || tipStation.ColumnCount == 1)
                                            {
                                                ValidateSameOrientation(tipStation.FirstTipLocation.UVW, tipStation.LastTipLocation.UVW);
                                                //no row,column bases easy one dimensional line
                                                var maxCalc = tipStation.RowCount > tipStation.ColumnCount ? tipStation.RowCount : tipStation.ColumnCount;
                                                pipetteTipLocation = Point3d.PointOnLine(tipStation.FirstTipLocation.XYZ,
                                                    tipStation.LastTipLocation.XYZ, maxCalc, tipPositionIndex);
                                            }
                                            else
                                            {
                                                ValidateSameOrientation(tipStation.FirstTipLocation.UVW, tipStation.FirstRowLastTipLocation.UVW, tipStation.LastTipLocation.UVW);
                                                pipetteTipLocation = Point3d.PointOnPlane(tipStation.FirstTipLocation.XYZ,
                                                    tipStation.FirstRowLastTipLocation.XYZ,
                                                    tipStation.LastTipLocation.XYZ,
                                                    tipStation.RowCount, tipStation.ColumnCount,
                                                    row, col);
                                            }
                                            break;
                                        }
                                    case ToolTipOperationShape.Row:
                                        {
                                            //sorted by row, then next index ID goes across the row
                                            if(tipStation.ColumnCount == indexesToUse.Count())
                                            {
                                                ValidateSameOrientation(tipStation.FirstTipLocation.UVW, tipStation.LastTipLocation.UVW);
                                                // The row offset along the line is the first index
                                                // divided by ColumnCount, out of RowCount steps.
                                                pipetteTipLocation = Point3d.PointOnLine(tipStation.FirstTipLocation.XYZ, tipStation.LastTipLocation.XYZ,
                                                    tipStation.RowCount,
                                                    (indexesToUse.First() / tipStation.ColumnCount));
                                            }
                                            else
                                            {
                                                throw new InvalidOperationException($"Attempt to use {tipStation.ColumnCount} columns for row pickup " + $"when {indexesToUse.Count()} expected.");
                                            }

                                            break;
                                        }
                                    case ToolTipOperationShape.Column:
                                        {
                                            // Column pick-up requires RowCount to equal the number
                                            // of tips taken, and is positioned at column first %
                                            // ColumnCount along the first-to-last line.
                                            if(tipStation.RowCount == indexesToUse.Count())
                                            {
                                                ValidateSameOrientation(tipStation.FirstTipLocation.UVW, tipStation.LastTipLocation.UVW);
                                                pipetteTipLocation = Point3d.PointOnLine(tipStation.FirstTipLocation.XYZ, tipStation.LastTipLocation.XYZ,
                                                    tipStation.ColumnCount,
                                                    (indexesToUse.First() % tipStation.ColumnCount));
                                            }
                                            else
                                            {
                                                throw new InvalidOperationException($"Attempt to use {tipStation.RowCount} rows for column pickup " + $"when {indexesToUse.Count()} expected.");
                                            }
                                            break;
                                        }
                                    default:
                                        throw new NotSupportedException($"Unable to handle {nameof(tipStation.TipPickUpShape)}: {tipStation.TipPickUpShape}.");

                                }
                                // There are three stops: the approach point above the tip by
                                // PipetteApproachDistance, the tip itself, and the bubble point,
                                // which sits TipLength higher than the approach so the seated tip
                                // clears the rest.
                                var approachTipPoint = new SixAxisPoint(new Point3d(pipetteTipLocation.X, pipetteTipLocation.Y, pipetteTipLocation.Z + tipStation.PipetteApproachDistance), tipStation.FirstTipLocation.UVW);
                                _logger.Info($"FollowPathOrchestration: move to: {approachTipPoint}");
                                var approachTipPoint2 = new SixAxisPoint(pipetteTipLocation, tipStation.FirstTipLocation.UVW);
                                _logger.Info($"FollowPathOrchestration: move to: {approachTipPoint2}");
                                // For example, with tip Z 10, approach 15 and length 50, the
                                // approach is at Z 25 and the bubble point at Z 75.
                                var bubblePointZ = pipetteTipLocation.Z + tipStation.PipetteApproachDistance + tipStation.TipLength;

                                var bubblePoint = new SixAxisPoint(new Point3d(pipetteTipLocation.X, pipetteTipLocation.Y, bubblePointZ), tipStation.FirstTipLocation.UVW);
                                _logger.Info($"FollowPathOrchestration: move to: {bubblePoint}");

                                Robot.PowerHigh = _enablePipettesToMoveAtHighPower;
                                ApplySpeedSettings(wayPoint);

                                Robot.MoveToPoint(approachTipPoint, 1);
                                Robot.WaitForStop();

                                //if the tip would be to slow, lets speed it up to get to pickup location...we'll come back for a slower retrieat to the bubble.
                                if(wayPoint.ToolSpeed != PipetteToolSpeed.SlowTip && wayPoint.ToolSpeed != PipetteToolSpeed.Slow)
                                {
                                    Robot.Speed = ReadOnlyCalibration.Default.Speed;
                                    Robot.Acceleration = ReadOnlyCalibration.Default.Acceleration;
                                }

                                Robot.MoveToPoint(approachTipPoint2, 1);
                                Robot.WaitForStop();

                                ApplySpeedSettings(wayPoint);

                                Robot.MoveToPoint(bubblePoint, 1);
                                // Tips are removed from the in-memory list shared with the rest of
                                // the run, then persisted, then listeners are notified; this
                                // happens after the lift is commanded.
                                tipStation.Tips.RemoveAll(_ => indexesToUse.Contains(_));

                                TipStationData.StoreTipStations(tipStations);
                                _tipStationData.OnTipStationsUpdated();

                                //read current position...we may need this to jump between sortation and pipette paths.
                                var readPosition = Robot.GetFullPositionAsSixAxisPoint(1);
                                currentPosition3d = readPosition.XYZ;
                                currentUVWPoint = readPosition.UVW.ToPoint3d();
                            }
                            catch(Exception exc)
                            {
                                var message = $"Failed to inspect and follow PipetteInspectTipPickUp: {exc.Message}" + ExceptionMessages.PipetteService;
                                _logger.Error(message);
                                throw new Exception(message);
                            }
                            break;
                        }
                    // Fails unless the pipette has a sensor and it reports a tip; no motion is
                    // made.
                    case PipetteAction.PipetteInspectTipPickUpMonitor:
                    {
                        try
                        {
                            var pipetteController = GetPipetteController(wayPoint.PipetteToolType, wayPoint.Action);
                            if(!pipetteController.PipetteHasTipSensor())
                            {
                                throw new Exception("Unable to read tip sensor");
                            }
                            var hasTip = await pipetteController.PipetteHasTipAsync();
                            if (hasTip == null)
                            {
                                throw new Exception("Unable to read whether pipette has a tip");
                            }
                            if (hasTip == false)
                            {
                                throw new Exception("pipette doesn't have a tip");
                            }
                            _logger.Info("Success - pipette has a tip");
                            break;
                        }
                        catch(Exception exc)
                        {
                                var message = $"PipetteInspectTipPickUpMonitor error: {exc.Message}" + ExceptionMessages.PipetteService;
                                _logger.Error(message);
                                throw new Exception(message);
                        }
                    }
                    // The reverse check: fails unless the sensor is present and reports no tip.
                    case PipetteAction.PipetteInspectTipPickUpNegativeMonitor:
                    {
                        try
                        {
                            var pipetteController = GetPipetteController(wayPoint.PipetteToolType, wayPoint.Action);
                            if(!pipetteController.PipetteHasTipSensor())
                            {
                                throw new Exception("Pipette tip sensor is unavailable");
                            }
                            var hasTip = await pipetteController.PipetteHasTipAsync();
                            if (hasTip == null)
                            {
                                throw new Exception("Pipette tip sensor is unavailable");
                            }
                            if (hasTip == true)
                            {
                                throw new Exception("pipette has a tip");
                            }
                            _logger.Info("Success - pipette doesn't have a tip");
                            break;
                        }
                        catch(Exception exc)
                        {
                                var message = $"PipetteInspectTipPickUpNegativeMonitor error: {exc.Message}" + ExceptionMessages.PipetteService;
                                _logger.Error(message);
                                throw new Exception(message);
                        }
                    }
                    // No tip lets the path continue. A tip still present restarts this path's way
                    // points from the first, up to RepetitionCount times (at least once), and then
                    // throws; setting the index to -1 makes the loop increment land on 0.
                    case PipetteAction.PipetteInspectTipPickUpConditional:
                    {
                        try
                        {
                            var pipetteController = GetPipetteController(wayPoint.PipetteToolType, wayPoint.Action);
                            if(!pipetteController.PipetteHasTipSensor())
                            {
                                throw new Exception("Unable to read tip sensor");
                            }
                            var hasTip = await pipetteController.PipetteHasTipAsync();
                            if (hasTip != null)
                            {
                                if (hasTip == false)
                                {
                                    _logger.Info($"Pipette doesn't have a tip, following conditional path: {pair.Name}");
                                    break;
                                }
                                else if (currentRepetition == 0)
                                {
                                    throw new Exception("Pipette has a tip");
                                }
                                else
                                {
                                    // Worked example with RepetitionCount 2: the first trigger
                                    // sets the budget to 2 and leaves 1, the second leaves 0, and
                                    // the third throws, so there are two restarts. In the
                                    // top-level call a restart begins at the first way point
                                    // inside the Order range.
                                    if (currentRepetition == -1)
                                    {
                                        if (wayPoint.RepetitionCount <= 0)
                                        {
                                            currentRepetition = 1;
                                        }
                                        else
                                        {
                                            currentRepetition = wayPoint.RepetitionCount;
                                        }
                                    }
                                    _logger.Warn($"Will try get new tip station ({currentRepetition} tries) for {pair.Name}");
                                    wayPointIx = -1;
                                    currentRepetition--;
                                }
                            }
                            else
                            {
                                throw new Exception("Unable to read tip sensor");
                            }
                            break;
                        }
                        catch(Exception exc)
                        {
                                var message = $"PipetteInspectTipPickUpConditional error: {exc.Message}" + ExceptionMessages.PipetteService;
                                _logger.Error(message);
                                throw new Exception(message);
                        }
                    }
                    // On pipettes with a tip ejector, jogs the plunger by the calibrated rate and
                    // volume, reads the sensor, then jogs back. A detected tip continues the path;
                    // no tip restarts it under the same retry budget as the conditional check.
                    case PipetteAction.PipetteInspectTipPickUpConditionalTipFixing:
                    {
                        try
                        {
                            var pipetteController = GetPipetteController(wayPoint.PipetteToolType, wayPoint.Action);
                            var hasSensor = pipetteController.PipetteHasTipSensor();
                            if(hasSensor == false)
                            {
                                throw new Exception("Pipette doesn't have tip sensor");
                            }
                            var hasEjector = pipetteController.PipetteHasTipEjector();
                            if(hasEjector == true)
                            {
                                await pipetteController.SetPipettingRateAsync(ReadOnlyCalibration.Pipette.FreeStuckTipEjectorJogRate);
                                await Task.Delay(50);
                                await pipetteController.RetryPipetteAspirateAsync(ReadOnlyCalibration.Pipette.FreeStuckTipEjectorJogRate, ReadOnlyCalibration.Pipette.FreeStuckTipEjectorJogVolume);
                                await pipetteController.WaitForPipetteIdleAsync();
                            }
                            // The sensor is read between the two jogs, while the plunger is
                            // displaced.
                            var hasTipAfterStuckTipRemoval = await pipetteController.PipetteHasTipAsync();
                            if(pipetteController.PipetteHasTipEjector())
                            {
                                await pipetteController.RetryPipetteDispenseAsync(ReadOnlyCalibration.Pipette.FreeStuckTipEjectorJogRate, ReadOnlyCalibration.Pipette.FreeStuckTipEjectorJogVolume);
                                await pipetteController.WaitForPipetteIdleAsync();
                            }
                            if(hasTipAfterStuckTipRemoval == null)
                            {
                                throw new Exception("Unable to read tip");
                            }
                            if(hasTipAfterStuckTipRemoval == true)
                            {
                                _logger.Info($"Pipette has recovered tip, following conditional path \"{pair.Name}\".");
                                break;
                            }
                            if(currentRepetition == 0)
                            {
                                throw new Exception("Pipette was unable to pickup tip.");
                            }
                            if(currentRepetition == -1)
                            {
                                if (wayPoint.RepetitionCount <= 0)
                                {
                                    currentRepetition = 1;
                                }
                                else
                                {
                                    currentRepetition = wayPoint.RepetitionCount;
                                }    
                            }
                            _logger.Warn($"Will try get new tip station ({currentRepetition} tries) for \"{pair.Name}\".");
                            wayPointIx = -1;
                            currentRepetition--;

                            break;
                        }
                        catch(Exception exc)
                        {
                                var message = $"PipetteInspectTipPickUpConditionalTipFixing error: {exc.Message}" + ExceptionMessages.PipetteService;
                                _logger.Error(message);
                                throw new Exception(message);
                        }
                    }
                    case PipetteAction.PipetteDiscardTip:
                    {
                        try
                        {
                            // Power and speed are set before the station checks, so they stay
                            // applied even when a check below throws.
                            Robot.PowerHigh = _enablePipettesToMoveAtHighPower;
                            ApplySpeedSettings(wayPoint);

                            // The waste station must exist by name, accept tips only and have an
                            // approach distance above 5; a value of exactly 5 is rejected.
                            var wasteStation = _physicalProvider.WasteStations.FirstOrDefault(_ => _.Station.Name == wayPoint.TipWasteStationName);
                            if (wasteStation == null)
                            {
                                var message = $"{wayPoint.TipWasteStationName} is not a known waste station.";
                                _logger.Error(message);
                                throw new InvalidOperationException(message);
                            }
                            else if (wasteStation.Station.WasteType != WasteType.TipOnly)
                            {
                                var message = $"{wayPoint.TipWasteStationName} is not allowed to handle tips only. Cannot discard tip for {wayPoint.TipWasteStationName}.";
                                _logger.Error(message);
                                throw new InvalidOperationException(message);
                            }
                            else if (wasteStation.Station.PipetteApproachDistance <= 5)
                            {
                                var message = $"{wayPoint.TipWasteStationName} is not allowed to handle tips because approach distance must be more than {5f}" + "mm.";
                                _logger.Error(message);
                                throw new InvalidOperationException(message);
                            }

                            // The motion is chosen by the tool mounted at the start of this call,
                            // not by the way point's tool type.
                            switch (tool)
                            {
                                case ToolType.AmbientPipette8Channel:
                                   {
                                        /*
                                         *          _  _  _  _  _  _
                                         *       |                    |
                                         *       !_  _  _  _  _  _  _ |
                                         *                  
                                         *       . . . . . . . . . . . . .
                                         *       == == == == == == == ==
                                         *        !_ !_ !_ !_ !_ !_ !_ !_
                                         *     
                                         *      |  | |   |  |     =   |
                                         *      |  |_|   |__|     =   |
                                         *      |                   = |
                                         *      |                   = |
                                         *      |                   = |
                                         *      |                   = |
                                         */
                                        var tipWasteStation = wasteStation.Station.RemovalForkLocation;
                                        // The removal fork location must be set and every
                                        // coordinate must be a number rather than NaN.
                                        if (tipWasteStation == null
                                            || double.IsNaN(tipWasteStation.XYZ.X) || double.IsNaN(tipWasteStation.XYZ.Y) || double.IsNaN(tipWasteStation.XYZ.Z)
                                            || double.IsNaN(tipWasteStation.UVW.U) || double.IsNaN(tipWasteStation.UVW.V) || double.IsNaN(tipWasteStation.UVW.W))
                                        {
                                            //this would signal user error, but we should report the value set and log it.
                                            var message = $"{wayPoint.TipWasteStationName} is not a valid removal fork location. Cannot discard tip for {wayPoint.TipWasteStationName}.";
                                            _logger.Error(message);
                                            throw new InvalidOperationException(message);
                                        }

                                        //first raise up the z ...we want to skip changing directions twice, which would waste time...so only circumvent when necessary.
                                        var above = new SixAxisPoint(tipWasteStation);
                                        above.XYZ.X += 20;
                                        above.XYZ.Z += 70;
                                        if (!Robot.MoveToPoint(above, 1))
                                        {
                                            var message = $"unable to move to point above discard area: {above}";
                                            _logger.Error(message);
                                            throw new Exception(message);
                                        }
                                        
                                        //then lower the z until the 2nd z sensor on the fork triggers
                                        if (!Robot.MoveRelative(Direction.Down, 70))
                                        {
                                            var message = $"unable to move descend while trying to discard tip";
                                            _logger.Error(message);
                                            throw new Exception(message);
                                        }
                                        
                                        //then move directly to the coordinate to release the tip to allow it to slide off at sub .5mm/second.
                                        if (!Robot.MoveToPoint(tipWasteStation, 1))
                                        {
                                            var message = $"unable to move to tip removal coordinate: {tipWasteStation}";
                                            _logger.Error(message);
                                            throw new Exception(message);
                                        }
                                        
                                        // Waits for the slide onto the fork to finish before the
                                        // continuous-path withdrawal starts.
                                        Robot.WaitForStop();
                                        
                                        //now back out on the z in the same plane - this mitigates against the tip just breaking the connection or the pipette not releasing the tip.
                                        var backOut = new SixAxisPoint(tipWasteStation);
                                        backOut.XYZ.Z += 10;
                                        if (!Robot.MoveToPointContinuousPath(backOut, 1))
                                        {
                                            var message = $"unable to move to backOut: {backOut} to make sure tip is released";
                                            _logger.Error(message);
                                            throw new Exception(message);
                                        }

                                        //then draw back in x to clear the tips - this mitigates against the tips holding onto the pipette while moving up the z.
                                        var xOut = new SixAxisPoint(backOut);
                                        xOut.XYZ.X += 20;
                                        
                                        //next move up in x to clear tips.
                                        if (!Robot.MoveToPointContinuousPath(xOut, 1))
                                        {
                                            var message = $"unable to move up withdrawing tips from point after moving to point: {backOut}";
                                            _logger.Error(message);
                                            throw new Exception(message);
                                        }

                                        //then move up to the upper bubble
                                        var pipetteClearance = new SixAxisPoint(xOut);
                                        // Clearance adds the station's approach distance on top of
                                        // the withdrawal height.
                                        pipetteClearance.XYZ.Z += (float)wasteStation.Station.PipetteApproachDistance;

                                        if (!Robot.MoveToPointContinuousPath(pipetteClearance, 1))
                                        {
                                            var message = $"unable to move to point pipette clearance: {pipetteClearance}";
                                            _logger.Error(message);
                                            throw new Exception(message);
                                        }
                                        break;
                                    }
                                case ToolType.AmbientPipette:
                                    {
                                        /*
                                         *        _ _ _ _ _ _ _ _
                                         *       |             /  |
                                         *       |_ _ _ _ _ _ /   |
                                         *       |            ,   |
                                         *       |           |    |
                                         *       |           '    |
                                         *       |_ _ _ _ _ _ _ _ |
                                         *
                                         *             ,            ~
                                         *            | | 1         '
                                         *       1    |_| 2          '   .
                                         *       ____________        ____________
                                         *             |                  | |
                                         *             |2                 |_|3
                                         *             |                    
                                         *             |                    
                                         *             |                    
                                         *             |                    
                                         *             |                    
                                         *             |                    
                                         *             |                    
                                         *             |                    
                                         *             |                    
                                         */
                                        var tipWasteStation = new SixAxisPoint(wasteStation.Station.CenterAreaLocation);
                                        // The single-channel discard moves to the waste area's
                                        // centre raised by the approach distance, then detaches
                                        // the tip through the controller.
                                        tipWasteStation.XYZ.Z += (float)wasteStation.Station.PipetteApproachDistance;
                                        var currentPosition = Robot.GetFullPositionAsSixAxisPoint(1);
                                        //this bug would cause the robot to get stuck half way if it's already above the point we're trying to remove the tips.
                                        //we circumvent by raising it to our destination.
                                        if (tipWasteStation.XYZ.Z < currentPosition.XYZ.Z)
                                        {
                                            var cachedCurrent = new SixAxisPoint(currentPosition);
                                            tipWasteStation.XYZ.Z += (float)wasteStation.Station.PipetteApproachDistance;
                                            if (!Robot.MoveToPointContinuousPath(tipWasteStation, 1))
                                            {
                                                var message = "unable to move to point pipette clearance. " + $"Attempted move from: {cachedCurrent}";
                                                _logger.Error(message);
                                                throw new Exception(message);
                                            }
                                        }

                                        if (!Robot.MoveToPointContinuousPath(tipWasteStation, 1))
                                        {
                                            var message = $"unable to move to point pipette clearance. Attempted move to: {tipWasteStation}";
                                            _logger.Error(message);
                                            throw new Exception(message);
                                        }
                                        
                                        // Only the single-channel branch calls DetachTip; the
                                        // 8-channel branch removes tips through the fork motion
                                        // alone.
                                        await GetPipetteController(wayPoint.PipetteToolType, wayPoint.Action).DetachTip();
                                        break;
                                    }
                                default:
                                    throw new NotSupportedException($"Tool type: {tool.FriendlyName()} not supported: " + Environment.NewLine + $"How did we get here in the app? We need to handle this condition.");
                            }
                            break;
                        }
                        catch(Exception exc)
                        {
                                var message = $"PipetteDiscardTip error: {exc.Message}" + ExceptionMessages.PipetteService;
                                _logger.Error(message);
                                throw new Exception(message);
                        }
                        
                    }
                    // Any action not handled above fails the run, with the path, way point, action
                    // and tool in the message.
                    default:                        
                        throw new InvalidOperationException($"Unable to identify way point action for {pair.Name} : {wayPoint.Name} : {wayPoint.Action} : {wayPoint.PipetteToolType.DescriptionAttr()}.");
                }
            }
        }

        /// <summary>
        /// SlowTip uses the way point's own MoveSpeed and MoveAcceleration with default rotation
        /// values. Slow, Normal and Fast map to the calibration's low, default and high sets, with
        /// Fast also raising rotation speed and acceleration; any other value throws.
        /// </summary>
        private void ApplySpeedSettings(PipetteWayPoint wayPoint)
        {
            if(wayPoint.ToolSpeed == PipetteToolSpeed.SlowTip)
            {
                Robot.Speed = wayPoint.MoveSpeed;
                Robot.Acceleration = wayPoint.MoveAcceleration;
                Robot.RotationSpeed = ReadOnlyCalibration.Default.RotationSpeed;
                Robot.RotationAcceleration = ReadOnlyCalibration.Default.RotationAcceleration;
                return;
            }
            switch(wayPoint.ToolSpeed)
            {
                case PipetteToolSpeed.Slow:
                    Robot.Speed = ReadOnlyCalibration.Default.LowSpeed;
                    Robot.Acceleration = ReadOnlyCalibration.Default.LowAcceleration;
                    Robot.RotationSpeed = ReadOnlyCalibration.Default.RotationSpeed;
                    Robot.RotationAcceleration = ReadOnlyCalibration.Default.RotationAcceleration;
                    return;
                case PipetteToolSpeed.Normal:
                    Robot.Speed = ReadOnlyCalibration.Default.Speed;
                    Robot.Acceleration = ReadOnlyCalibration.Default.Acceleration;
                    Robot.RotationSpeed = ReadOnlyCalibration.Default.RotationSpeed;
                    Robot.RotationAcceleration = ReadOnlyCalibration.Default.RotationAcceleration;
                    return;
                case PipetteToolSpeed.Fast:
                    Robot.Speed = ReadOnlyCalibration.Default.HighSpeed;
                    Robot.Acceleration = ReadOnlyCalibration.Default.HighAcceleration;
                    Robot.RotationSpeed = ReadOnlyCalibration.Default.HighRotationSpeed;
                    Robot.RotationAcceleration = ReadOnlyCalibration.Default.HighRotationAcceleration;
                    return;
                case PipetteToolSpeed.SlowTip:
                default:
                    throw new ArgumentOutOfRangeException(nameof(wayPoint.ToolSpeed));
            }
        }

        /// <summary>
        /// Nulls throw ArgumentNullException, and each later orientation must NearEqual the first
        /// or ArgumentOutOfRangeException names the one that differs. Interpolated well and tip
        /// positions reuse the first location's orientation, so all taught points must share it.
        /// </summary>
        private void ValidateSameOrientation(PointUVW first, PointUVW second, PointUVW third)
        {
            if(first == null)
            {
                throw new ArgumentNullException(nameof(first));
            }
            if(second == null)
            {
                throw new ArgumentNullException(nameof(second));
            }
            if(third == null)
            {
                throw new ArgumentNullException(nameof(third));
            }
            if(!first.NearEqual(second))
            {
                throw new ArgumentOutOfRangeException(nameof(second), "Locations must share the same UVW orientation.");
            }
            if(!first.NearEqual(third))
            {
                throw new ArgumentOutOfRangeException(nameof(third), "Locations must share the same UVW orientation.");
            }
        }

        /// <summary>
        /// Two-point form, used before interpolating along a line between the first and last taught
        /// positions.
        /// </summary>
        private void ValidateSameOrientation(PointUVW first, PointUVW second)
        {
            if(first == null)
            {
                throw new ArgumentNullException(nameof(first));
            }
            if(second == null)
            {
                throw new ArgumentNullException(nameof(second));
            }
            if(!first.NearEqual(second))
            {
                throw new ArgumentOutOfRangeException(nameof(second), "Locations must share the same UVW orientation.");
            }
        }
    }
}

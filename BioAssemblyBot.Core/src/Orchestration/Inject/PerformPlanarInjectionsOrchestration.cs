/*
 * Drives a robot through a series of needle injections into a cradle port. Execute loads the
 * cradle configuration and the injection set, applies default motion settings, and then, depending
 * on the injection mode, approaches the cradle along a stored path, runs the injection loop and
 * departs. PerformInjection uses MathNet.Spatial geometry to find each injection's points along
 * the port line. It moves over the port, inserts along the needle axis, starts `_puredyneTool` in
 * the injecting modes and then withdraws. All methods share `_robot`: speed, acceleration, the
 * active tool and the user-facing step text are set before each move. The measured tool defined at
 * the start of each geometric method is swapped back to tool 0 in its finally block. Execute keeps
 * the robot in the Calibration print state for the run and restores the previous state afterwards,
 * reporting faults by log and events rather than by throwing.
 */
using CALBETOR.Core.Geometry;
using Calbetor.Data.Injection.Planar;
using BioAssemblyBot.Core.DispensingTool;
using BioAssemblyBot.Core.Inject.Planar;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Provider;
using log4net;
using MathNet.Spatial.Euclidean;
using MathNet.Spatial.Units;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BioAssemblyBot.Core.Orchestration.Inject
{
    /// <summary>
    /// Inject several droplets of fluid into a Privoto Planar bioprinting cradle
    /// </summary>
    public sealed class PerformPlanarInjectionsOrchestration : global::BioAssemblyBot.Core.Orchestration.Components.Orchestration
    {
        #region Private Fields

        /// <summary>
        /// Dispenser that pushes fluid during the withdraw stroke. It is only started in InjectAll
        /// and InjectOne, but it is stopped at the end of every PerformInjection call.
        /// </summary>
        private readonly global::BioAssemblyBot.Core.DispensingTool.AmbientPuredyneDispensingTool _puredyneTool;
        private readonly ILog _log = LogManager.GetLogger(typeof(PerformPlanarInjectionsOrchestration));
        private readonly IEventSender _eventSender;
        private readonly IRobotProvider _robot;
        /// <summary>
        /// Chooses which movements Execute runs, and in PerformInjection which injections run and
        /// whether any fluid is dispensed.
        /// </summary>
        private readonly InjectionSetMode _injectionSetMode;
        /// <summary>
        /// Injection index read only by InjectOne, TestOne and StopAtInsertionPoint. For those
        /// modes it must lie in 0..Count-1, or PerformInjection throws ArgumentOutOfRangeException.
        /// </summary>
        private readonly int _singleInjectionIndex;

        #endregion Private Fields

        #region Public Constructors

        /// <summary>
        /// Runs every injection in the set. The -1 index is never read, because InjectAll always
        /// starts from index 0.
        /// </summary>
        public PerformPlanarInjectionsOrchestration(global::BioAssemblyBot.Core.DispensingTool.AmbientPuredyneDispensingTool puredyneTool,
            IEventSender eventSender, IRobotProvider robot) :
            this(puredyneTool, InjectionSetMode.InjectAll, -1, eventSender, robot)
        {
        }

        /// <summary>
        /// Construct the injection orchestration
        /// </summary>
        public PerformPlanarInjectionsOrchestration(
            global::BioAssemblyBot.Core.DispensingTool.AmbientPuredyneDispensingTool puredyneTool,
            InjectionSetMode injectionSetMode,
            int singleInjectionIndex,
            IEventSender eventSender, IRobotProvider robot)
        {
            _puredyneTool = puredyneTool;
            _eventSender = eventSender;
            _robot = robot;
            _injectionSetMode = injectionSetMode;
            _singleInjectionIndex = singleInjectionIndex;

            // Each validation pairs a predicate lambda with the name of the member it checks. The
            // lambdas read the fields only when invoked, so they reflect the robot's status and
            // print state at check time, not at construction.
            Requirements = new List<OrchestrationValidation>()
            {
                new OrchestrationValidation(() => IsPuredyneToolSet(), nameof(_puredyneTool)),
                new OrchestrationValidation(() => IsEventSenderSet(), nameof(_eventSender)),
                new OrchestrationValidation(() => IsRobotSet(), nameof(_robot)),
                new OrchestrationValidation(() => IsRobotAvailable(), nameof(_robot)),
                new OrchestrationValidation(() => IsRobotStatusOk(), nameof(_robot.StatusOk)),
                new OrchestrationValidation(() => IsPrintStateReady(), nameof(_robot.PrintState)),
            }.AsReadOnly();
        }

        #endregion Public Constructors

        #region Public Methods

        /// <summary>
        /// Execute the orchestration
        /// </summary>
        public override void Execute()
        {
            // Wall-clock start, used only for the total-duration log line at the end.
            DateTime dtStart = DateTime.Now;

            // Saved so it can be put back at the end. Because the catch below handles any
            // exception from the try, the restore runs whether the run finished or faulted.
            PrintStates oldPrintState = _robot.PrintState;
            _robot.StepDescription = string.Empty;
            // Calibration is also one of the two states that IsPrintStateReady accepts.
            _robot.PrintState = PrintStates.Calibration;

            try
            {
                Status = OrchestratalStatus.Executing;
                _robot.StepDescription = "Loading injection parameters";
                // Both are loaded before any motion, so a load failure faults the run while the
                // robot is still where it started.
                PlanarInjectionCradleConfiguration cradleConfig = PlanarInjectionData.LoadInjectionCradleConfiguration();
                PlanarInjectionSet injectionSet = PlanarInjectionData.LoadInjectionSet();

                _robot.StepDescription = "Preparing to move";
                _robot.PrepareToMove();

                // Baseline motion settings for this run. The approach and depart paths temporarily
                // raise speed and acceleration to the high calibration values.
                _robot.PowerHigh = _robot.Robot.GetAllowedPowerHighSetting();
                _robot.Speed = ReadOnlyCalibration.Default.Speed;
                _robot.Acceleration = ReadOnlyCalibration.Default.Acceleration;
                _robot.RotationSpeed = ReadOnlyCalibration.Default.RotationSpeed;
                _robot.RotationAcceleration = ReadOnlyCalibration.Default.RotationAcceleration;

                // There is no default branch, so a mode not listed here moves nothing and still
                // ends as Finished.
                switch (_injectionSetMode)
                {
                    case InjectionSetMode.CradleApproach:
                        PerformApproachCradle(cradleConfig);
                        break;

                    case InjectionSetMode.CradleDepart:
                        PerformDepartCradle(cradleConfig);
                        break;

                    // The needle is first backed out to the port line from wherever it is now.
                    // PerformInjection then returns right after the insertion move, leaving the
                    // needle in the port with no cradle depart.
                    case InjectionSetMode.StopAtInsertionPoint:
                        PerformDepartCradle(cradleConfig, injectionSet);
                        // Wait blocks this thread until the async injection completes. Any failure
                        // arrives wrapped in an AggregateException, which the catch below unwraps.
                        PerformInjection(cradleConfig, injectionSet).Wait();
                        break;

                    case InjectionSetMode.InjectAll:
                    case InjectionSetMode.InjectOne:
                    case InjectionSetMode.TestAll:
                    case InjectionSetMode.TestOne:
                        // Full sequence: approach path, every selected injection, then the stored
                        // depart path.
                        PerformApproachCradle(cradleConfig);
                        PerformInjection(cradleConfig, injectionSet).Wait();
                        PerformDepartCradle(cradleConfig);
                        break;
                }

                // Reached only when every step returned without throwing.
                Status = OrchestratalStatus.Finished;
            }
            catch (Exception ex)
            {
                Status = OrchestratalStatus.Faulted;
                string strMessage = "Unable to perform planar injection: " + ex.Message;

                // When an exception comes through Wait, the loop walks down nested
                // AggregateExceptions. For example,
                // AggregateException(AggregateException(InvalidOperationException "x")) produces
                // the message "...: x".
                var cast = ex as AggregateException;
                if (cast is not null)
                {
                    while ((cast.InnerException as AggregateException) is AggregateException ae2)
                    {
                        cast = ae2;
                    }
                    strMessage = "Unable to perform planar injection: " + cast.InnerException.Message;
                }

                _log.Error(strMessage, ex);
                // The same message goes to three places: the error log, the base class exception
                // event and the event sender.
                FireOnExceptionThrown(new OrchestrationException(this, strMessage));
                _eventSender.SendEvent(new BabEvent(strMessage, BabEvent.SeverityLevel.Error));
            }

            // Runs after both the success path and a handled fault, so the UI step text and the
            // print state never stay on the injection values.
            _robot.StepDescription = string.Empty;
            _robot.PrintState = oldPrintState;

            var dtEnd = DateTime.Now;
            // Subtracting the two DateTimes gives a TimeSpan, which is logged in its default
            // format.
            _log.Info(string.Format($"Total time to perform planar injection: {dtEnd-dtStart}"));
        }

        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// Issues a continuous-path move to each pose of CradleApproachPath in list order at the
        /// high speed and acceleration. It waits once for the robot to stop, then puts speed and
        /// acceleration back to the defaults.
        /// </summary>
        private void PerformApproachCradle(PlanarInjectionCradleConfiguration cradleConfig)
        {
            _robot.StepDescription = "Moving to cradle injection entry point";
            _log.Info($"Setting travel speed for cradle approach: {ReadOnlyCalibration.Default.HighSpeed}");
            _log.Info($"Setting acceleration for cradle approach: {ReadOnlyCalibration.Default.HighAcceleration}");
            _robot.Speed = ReadOnlyCalibration.Default.HighSpeed;
            _robot.Acceleration = ReadOnlyCalibration.Default.HighAcceleration;
            foreach (var fullPosition in cradleConfig.CradleApproachPath)
            {
                // All poses are issued before any wait, and motion index 1 is passed to every
                // move. The single WaitForStop after the loop is what holds the method until the
                // last pose is reached.
                _robot.GoInLocalContinuousPath(fullPosition.XYZ, fullPosition.UVW.ToPoint3d(), 1);
            }
            _robot.WaitForStop();

            _log.Info($"Setting travel speed to normal: {ReadOnlyCalibration.Default.Speed}");
            _log.Info($"Setting acceleration to normal: {ReadOnlyCalibration.Default.Acceleration}");
            _robot.Speed = ReadOnlyCalibration.Default.Speed;
            _robot.Acceleration = ReadOnlyCalibration.Default.Acceleration;
        }

        /// <summary>
        /// Same pattern as the approach over CradleDepartPath. Unlike the approach, it leaves Speed
        /// and Acceleration at the high values when it returns.
        /// </summary>
        private void PerformDepartCradle(PlanarInjectionCradleConfiguration cradleConfig)
        {
            _robot.StepDescription = "Moving to clear the Privoto Planar cradle";
            _log.Info($"Setting travel speed for cradle exit: {ReadOnlyCalibration.Default.HighSpeed}");
            _log.Info($"Setting acceleration for cradle exit: {ReadOnlyCalibration.Default.HighAcceleration}");
            _robot.Speed = ReadOnlyCalibration.Default.HighSpeed;
            _robot.Acceleration = ReadOnlyCalibration.Default.HighAcceleration;
            foreach (var fullPosition in cradleConfig.CradleDepartPath)
            {
                _robot.GoInLocalContinuousPath(fullPosition.XYZ, fullPosition.UVW.ToPoint3d(), 1);
            }
            _robot.WaitForStop();
        }

        /// <summary>
        /// Backs the needle tip straight out along its own axis to the port line, starting from the
        /// current pose. It is used before a StopAtInsertionPoint run, so any previous insertion is
        /// cleared first.
        /// </summary>
        private void PerformDepartCradle(PlanarInjectionCradleConfiguration cradleConfig, PlanarInjectionSet injectionSet)
        {
            try
            {
                var urot = ReadOnlyCalibration.Default.URotation;
                var qToolOrientation = new PointUVW(urot, 0, 0);
                int toolNumber = ReadOnlyCalibration.Default.MeasuredToolNumber;
                // The measured tool is defined from the needle tip offset with a U rotation from
                // calibration, so positions read and commanded below refer to the needle tip. The
                // finally block restores tool 0.
                _robot.DefineTool(toolNumber, injectionSet.NeedleTipOffset, qToolOrientation);  // define a working tool by clicking "define calibrated tip tool" button
                _robot.SetTool(toolNumber);


                var pointToolAtPortStart = new Point3D((double)cradleConfig.InjectionPortStartPoint.X, (double)cradleConfig.InjectionPortStartPoint.Y, (double)cradleConfig.InjectionPortStartPoint.Z);
                _log.Info($"Point X start: {pointToolAtPortStart}");
                var pointToolAtPortEnd = new Point3D((double)cradleConfig.InjectionPortEndPoint.X, (double)cradleConfig.InjectionPortEndPoint.Y, (double)cradleConfig.InjectionPortEndPoint.Z);
                _log.Info($"Point X end: {pointToolAtPortEnd}");
                // Port line through the configured start and end points, converted from the
                // configuration's coordinate type to doubles.
                var injectionPortLine = new Line3D(pointToolAtPortStart, pointToolAtPortEnd);
                // We need doubles for MathNet.

                var cradleInjectionPortVector = cradleConfig.InjectionPortEndPoint - cradleConfig.InjectionPortStartPoint;
                // In this method the vector is only used to log the port length.
                var v = new Vector3D((double)cradleInjectionPortVector.X, (double)cradleInjectionPortVector.Y, (double)cradleInjectionPortVector.Z);

                _log.Info($"Length of port vector is: {v.Length}");

                // Current pose in the needle tool frame, read with motion index 1.
                var currentRobotPosition = _robot.GetFullPositionAsSixAxisPoint(1);
                // Nothing to undo when the tip is above both port endpoints. For example, with the
                // port at Z 10 and 12, a tip at Z 15 returns here, while a tip at Z 11 goes on.
                // The finally block still resets the tool.
                if ((float)currentRobotPosition.XYZ.Z > pointToolAtPortStart.Z && (float)currentRobotPosition.XYZ.Z > pointToolAtPortEnd.Z)
                {
                    _log.Info($"Already cleared Z axis = {currentRobotPosition.XYZ.Z}, done cradle depart.");
                    return;
                }

                // Check that the U and V rotation are approximately correct, because otherwise our next trig calcualtions will be incorrect
                if (Math.Abs(currentRobotPosition.UVW.U - cradleConfig.ToolOrientation.U) > 1)
                {
                    // Throws when U differs from the cradle tool orientation by more than 1
                    // degree. For example, 90 against 91.5 throws, and 90 against 90.8 passes.
                    throw new InvalidOperationException("Can't perform cradle depart when tool axis U offset is not approximately the cradle fixed tool angle. " +
                        $"Robot tool U position was measured at {currentRobotPosition.UVW.U} degrees. The program needs to be fixed not to check this if this is a new cradle pose.");
                }

                // Make sure we're close to the correct approach position
                if (Math.Abs(currentRobotPosition.XYZ.Y - pointToolAtPortStart.Y) > 2 && Math.Abs(currentRobotPosition.XYZ.Y - pointToolAtPortEnd.Y) > 2)
                {
                    // Throws only when Y is more than 2 away from both port endpoints' Y. Being
                    // within 2 of either one is enough to pass.
                    throw new InvalidOperationException($"Can't perform cradle depart when robot is not approximately at the cradle. Make sure that you are following a previous cradle approach program calculation and not using stale data.");
                }

                // Apply only the rotation component, which in this case is a rotation around Z (also known as the U angle of the manipulator. 
                var rotationMatix = Matrix3D.RotationAroundZAxis(Angle.FromDegrees(currentRobotPosition.UVW.U))
                    * Matrix3D.RotationAroundYAxis(Angle.FromDegrees(currentRobotPosition.UVW.V))
                    * Matrix3D.RotationAroundXAxis(Angle.FromDegrees(currentRobotPosition.UVW.W));

                // The rotation above is Z(U) times Y(V) times X(W), so a vector is turned about X
                // first, then Y, then Z.
                var contanctPoint = new Point3D(currentRobotPosition.XYZ.X, currentRobotPosition.XYZ.Y, currentRobotPosition.XYZ.Z);

                // Put a Z unit vector at the end of the needle tip. The length of the unit vector determines how long out to the cradle is modeled; 1 is too short, 100 is short, 1000 seems good.
                var makeLongZ = UnitVector3D.ZAxis.ScaleBy(1000);
                // Needle axis scaled to 1000. For U=V=0 and W=180 it is (0,0,-1000), so the line
                // built next runs from the tip to 1000 above it.
                var newVec = Vector3D.OfVector(rotationMatix.Multiply(makeLongZ.ToVector()));
                var newLongZLine = new Line3D(contanctPoint, contanctPoint - newVec);

                // Of the two closest points, only the one on the port line is used as the depart
                // target.
                var (pointOnInjectionLine, pointOnTipLongZ) = injectionPortLine.ClosestPointsBetween(newLongZLine);
                Point3D pointOnInjectionLine2 = pointOnInjectionLine;
                // The target keeps the current orientation, so the depart is a pure translation of
                // the tip.
                SixAxisPoint injectionTipEndPoint = new SixAxisPoint(new CALBETOR.Core.Geometry.Point3d((float)pointOnInjectionLine2.X, (float)pointOnInjectionLine2.Y, (float)pointOnInjectionLine2.Z), currentRobotPosition.UVW);

                // This distance is shown to the user with two decimals.
                var injectionPortDistance = currentRobotPosition.XYZ.Distance(injectionTipEndPoint.XYZ);
                _robot.StepDescription = $"Moving out of the cradle area; distance {injectionPortDistance:f2}";

                _log.Info($"Current position of tool: {currentRobotPosition}");
                _log.Info($"Calculated intersection position: {injectionTipEndPoint}");
                _log.Info($"Setting normal travel speed: {ReadOnlyCalibration.Default.Speed}");
                _log.Info($"Setting normal acceleration: {ReadOnlyCalibration.Default.Acceleration}");
                _robot.Speed = ReadOnlyCalibration.Default.Speed;
                _robot.Acceleration = ReadOnlyCalibration.Default.Acceleration;
                // Uses the default speed and acceleration set just above, and waits until the move
                // ends.
                _robot.MoveInLocal(injectionTipEndPoint.XYZ, injectionTipEndPoint.UVW.ToPoint3d(), 1);
                _robot.WaitForStop();
            }
            finally
            {
                try
                {
                    // Restores tool 0 whether or not the depart succeeded. If this call fails, the
                    // new exception is logged and rethrown in place of any exception already in
                    // flight.
                    _robot.SetTool(0);
                }
                catch (Exception ex)
                {
                    _log.Error("Unable to restore manipulator axis setting." + ex.Message, ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// For each selected injection, this computes a height point and its projection on the port
        /// line. It moves over the port, then to the height point, then inserts along the needle
        /// axis. In the injecting modes it dispenses while withdrawing to the height point, then
        /// returns over the port. The finally block stops the dispenser and restores tool 0.
        /// </summary>
        private async Task PerformInjection(PlanarInjectionCradleConfiguration cradleConfig, PlanarInjectionSet injectionSet)
        {
            _log.Info($"Performing planar injection");

            try
            {
                var qToolOrientation = new PointUVW(ReadOnlyCalibration.Default.URotation, 0, 0);
                int toolNumber = ReadOnlyCalibration.Default.MeasuredToolNumber;
                // Same needle-tip tool definition as the depart overload, made active for every
                // move in the loop.
                _robot.DefineTool(toolNumber, injectionSet.NeedleTipOffset, qToolOrientation);  // define a working tool by clicking "define calibrated tip tool" button
                _robot.SetTool(toolNumber);

                var pointToolAtPortStart = new Point3D((double)cradleConfig.InjectionPortStartPoint.X, (double)cradleConfig.InjectionPortStartPoint.Y, (double)cradleConfig.InjectionPortStartPoint.Z);
                _log.Info($"Point X start: {pointToolAtPortStart}");
                var pointToolAtPortEnd = new Point3D((double)cradleConfig.InjectionPortEndPoint.X, (double)cradleConfig.InjectionPortEndPoint.Y, (double)cradleConfig.InjectionPortEndPoint.Z);
                _log.Info($"Point X end: {pointToolAtPortEnd}");
                var injectionPortLine = new Line3D(pointToolAtPortStart, pointToolAtPortEnd);
                
                // We need doubles for MathNet.
                var cradleInjectionPortVector = cradleConfig.InjectionPortEndPoint - cradleConfig.InjectionPortStartPoint;

                // Port direction, normalized for each injection so InsertionPoint.X is measured in
                // length units along the port.
                var v = new Vector3D((double)cradleInjectionPortVector.X, (double)cradleInjectionPortVector.Y, (double)cradleInjectionPortVector.Z);
                _log.Info($"Length of port vector is: {v.Length}");

                int iInjectionSetCount = injectionSet.Injections.Count;
                int start = 0;

                // If we're performing a single injection, start at its index
                if ((_injectionSetMode == InjectionSetMode.InjectOne)
                    || (_injectionSetMode == InjectionSetMode.TestOne)
                    || (_injectionSetMode == InjectionSetMode.StopAtInsertionPoint)
                    )
                {
                    // Single-injection modes start at the configured index, while InjectAll and
                    // TestAll start at 0.
                    start = _singleInjectionIndex;

                    if (start < 0 || start >= injectionSet.Injections.Count)
                    {
                        throw new ArgumentOutOfRangeException(nameof(_singleInjectionIndex), $"The intended injection index of {_singleInjectionIndex} is not inside the set of {injectionSet.Injections.Count} injections.");
                    }
                }
                // InjectAll and TestAll run to the end of the set. The single-injection modes stop
                // after one pass through the breaks and the return below.
                for (int i = start; i < iInjectionSetCount; ++i)
                {
                    PlanarInjection injection = injectionSet.Injections[i];
                    // The "of N" count is shown only when the whole set is being run.
                    _robot.StepDescription = (_injectionSetMode == InjectionSetMode.InjectAll || _injectionSetMode == InjectionSetMode.TestAll)
                        ? $"Injecting injection {i+1} of {iInjectionSetCount}"
                        : $"Injecting injection {i+1}";
                    _log.Info($"Injection {i+1} of {injectionSet.Injections.Count}");

                    // This position is only logged; the moves below use computed points.
                    var currentRobotPosition = _robot.GetFullPositionAsSixAxisPoint(1);
                    _log.Info($"Starting robot position: {currentRobotPosition}");

                    // Offset along the port line by the insertion point X
                    var insertionOffsetVector = v.Normalize().ToVector3D().ScaleBy(injection.InsertionPoint.X);
                    _log.Info($"Insertion offset along port: {insertionOffsetVector.Length}");

                    var injectionVector3D = new Vector3D(0, 0, injection.InsertionPoint.Z);
                    _log.Info($"injection Z vector: {injectionVector3D.Length}");
                    // Example: port start (100,0,10), port vector (50,0,0), X=20, Z=5. The offset
                    // is 20 along +X, giving a height point of (120,0,15).
                    var currentHeightPoint3D = pointToolAtPortStart + insertionOffsetVector + injectionVector3D;
                    _log.Info($"Z height robot perspective: {currentHeightPoint3D}");

                    // Find the projected target point along the insertion tube
                    var rotationAngle = Angle.FromDegrees(-injection.InsertionAngleDegrees);
                    // Rotating the Z axis about Y by -angle gives (sin(-angle), 0, cos(-angle)).
                    // So 45 degrees gives (-0.707,0,0.707), and 0 degrees points straight up.
                    var rotationPoint = UnitVector3D.ZAxis.ToVector3D().Rotate(UnitVector3D.YAxis, rotationAngle);
                    // The second point is the height point moved 1000 along the tilted vector, so
                    // the line reaches the port line.
                    var longInsertionPortVector = new Line3D(currentHeightPoint3D, currentHeightPoint3D + rotationPoint.ScaleBy(1000));
                    // In the example above, the tilted line through (120,0,15) crosses the port
                    // line at (125,0,10). That crossing is the projected height point.
                    var (insertionPortPerspective, _) = injectionPortLine.ClosestPointsBetween(longInsertionPortVector);
                    var projectedHeightPoint = insertionPortPerspective;

                    // Distance from the port start to the projected point: 25 in the example.
                    var projectionDiff = projectedHeightPoint - pointToolAtPortStart;
                    _log.Info($"Project tool height along 45 degree vector: {projectedHeightPoint}");
                    _log.Info($"Distance traveled to get to crossing, measured from start {projectionDiff.Length}");

                    // Both limits are inclusive: a distance exactly at the minimum or the maximum
                    // is accepted.
                    if (projectionDiff.Length < cradleConfig.MinimumPortCrossingDistanceFromStart)
                    {
                        throw new InvalidOperationException("Traveling along the port line is likely to result in injecting on the crossing edge or outside of the port. " +
                            $"The calculated insertion point is at {projectionDiff.Length}, " +
                            $"but needs to be at least {cradleConfig.MinimumPortCrossingDistanceFromStart} to be safely inside the port.");
                    }
                    if (projectionDiff.Length > cradleConfig.MaximumPortCrossingDistanceFromStart)
                    {
                        throw new InvalidOperationException("Traveling along the port line is likely to result in injecting on the crossing edge or outside of the port. " +
                            $"The calculated insertion point is at {projectionDiff.Length}, " +
                            $"but needs to be at most {cradleConfig.MaximumPortCrossingDistanceFromStart} to be safely inside the port.");
                    }

                    // Calculate the end point of the insertion along the needle direction
                    var moveTips = currentHeightPoint3D - projectedHeightPoint;
                    // Unit vector from the projected point up to the height point. The point
                    // InsertionDepth beyond it is used later only for its distance from the height
                    // point, which equals |InsertionDepth|.
                    var injectionAngleUnitVector = moveTips.Normalize();
                    var injectionAngleMovementPoint = injectionAngleUnitVector.ScaleBy(injection.InsertionDepth);
                    var injectionVectorPoint = currentHeightPoint3D + injectionAngleMovementPoint;

                    _log.Info($"Final insertion angle vector applied: {injectionVectorPoint}");

                    // The W axis determines whether the robot is pitched up or down, so we sometimes need to flip that.
                    var needleAngle = new PointUVW(cradleConfig.ToolOrientation.U, cradleConfig.ToolOrientation.V, 180);
                    // W carries the pitch. An angle of 0 keeps 180, 30 gives 150, and -30 gives
                    // -150.
                    if (injection.InsertionAngleDegrees > 0)
                    {
                        needleAngle.W = 180 - (float)injection.InsertionAngleDegrees;
                    }
                    else if (injection.InsertionAngleDegrees < 0)
                    {
                        needleAngle.W = -180 - (float)injection.InsertionAngleDegrees;
                    }
                    _log.Info($"Updated pitch angle setting: {needleAngle}");

                    // The first target sits on the port line at the projection point, already in
                    // the needle orientation.
                    var correctedHeightPoint = new SixAxisPoint(new CALBETOR.Core.Geometry.Point3d((float)projectedHeightPoint.X, (float)projectedHeightPoint.Y, (float)projectedHeightPoint.Z), needleAngle);
                    _log.Info($"Setting normal travel speed: {ReadOnlyCalibration.Default.Speed}");
                    _log.Info($"Setting normal travel acceleration: {ReadOnlyCalibration.Default.Acceleration}");
                    _robot.StepDescription = (_injectionSetMode == InjectionSetMode.InjectAll || _injectionSetMode == InjectionSetMode.TestAll)
                        ? $"Injecting injection {i+1} of {iInjectionSetCount}, moving over port"
                        : $"Injecting injection {i+1}, moving over port";
                    _robot.Speed = ReadOnlyCalibration.Default.Speed;
                    _robot.Acceleration = ReadOnlyCalibration.Default.Acceleration;
                    _log.Info($"Final position over port: {correctedHeightPoint}");
                    // Default speed and acceleration are set just above for this move.
                    _robot.MoveInLocal(correctedHeightPoint.XYZ, correctedHeightPoint.UVW.ToPoint3d(), 1);
                    _robot.WaitForStop();

                    _robot.StepDescription = (_injectionSetMode == InjectionSetMode.InjectAll || _injectionSetMode == InjectionSetMode.TestAll)
                        ? $"Injecting injection {i+1} of {iInjectionSetCount}, inserting into port"
                        : $"Injecting injection {i+1}, inserting into port";
                    // The second target is the height point. The withdraw later returns to this
                    // same pose.
                    var portCrossingPoint = new SixAxisPoint(new CALBETOR.Core.Geometry.Point3d((float)currentHeightPoint3D.X, (float)currentHeightPoint3D.Y, (float)currentHeightPoint3D.Z), needleAngle);
                    _log.Info($"injection point: {portCrossingPoint}");
                    _robot.MoveInLocal(portCrossingPoint.XYZ, portCrossingPoint.UVW.ToPoint3d(), 1);
                    _robot.WaitForStop();

                    // Now move down into the port
                    var robotFinalLocation = _robot.GetFullPositionAsSixAxisPoint(1);

                    // Step up the injection angle so that moving in the direction
                    // in which the tool is pointing is by an amount equal to its
                    // depth in the injection port, and not in the Z direction alone.
                    //
                    //     * <- tool
                    //      \ <- tool tip should move in this direction, not down.
                    //       \
                    //      /  \       
                    // P1  /    \  P2
                    //
                    // Then move the tool tip down along the path.

                    var downwardVector = UnitVector3D.ZAxis.ScaleBy(injection.InsertionDepth);
                    // Rotation built from the pose actually reached, using the same Z(U)·Y(V)·X(W)
                    // order as the depart overload.
                    var forwardMagnitude = Matrix3D.RotationAroundZAxis(Angle.FromDegrees(robotFinalLocation.UVW.U))
                        * Matrix3D.RotationAroundYAxis(Angle.FromDegrees(robotFinalLocation.UVW.V))
                        * Matrix3D.RotationAroundXAxis(Angle.FromDegrees(robotFinalLocation.UVW.W));

                    var robotLocationPoint = new Point3D(robotFinalLocation.XYZ.X, robotFinalLocation.XYZ.Y, robotFinalLocation.XYZ.Z);
                    // Insertion target is the current position plus the rotated (0,0,depth). With
                    // U=V=0 and W=180 that is (0,0,-depth), so the tip moves straight down by the
                    // depth.
                    var downwardPathVector = Vector3D.OfVector(robotLocationPoint.ToVector() + forwardMagnitude.Multiply(downwardVector.ToVector()));
                    _log.Info($"Final long downward path location: {downwardPathVector}");

                    _log.Info($"Setting injection speed: {injectionSet.InsertSpeed}");
                    // The insertion uses the set's own speed and acceleration instead of the
                    // calibration defaults.
                    _robot.Speed = injectionSet.InsertSpeed;
                    _log.Info($"Setting injection acceleration: {injectionSet.InsertAcceleration}");
                    _robot.Acceleration = injectionSet.InsertAcceleration;

                    var portInjection = new SixAxisPoint(new CALBETOR.Core.Geometry.Point3d((float)downwardPathVector.X, (float)downwardPathVector.Y, (float)downwardPathVector.Z), needleAngle);
                    _robot.StepDescription = (_injectionSetMode == InjectionSetMode.InjectAll || _injectionSetMode == InjectionSetMode.TestAll)
                        ? $"Injecting injection {i+1} of {iInjectionSetCount}, final long insertion"
                        : $"Injecting injection {i+1}, final long insertion";
                    _log.Info($"Final injection step position: {portInjection}");
                    // The third move ends with the needle inside the port.
                    _robot.MoveInLocal(portInjection.XYZ, portInjection.UVW.ToPoint3d(), 1);
                    _robot.WaitForStop();                        

                    // Skip the injection part if we're only moving to the insertion point and stopping there (like for camera image purposes)
                    if (_injectionSetMode == InjectionSetMode.StopAtInsertionPoint)
                    {
                        // StopAtInsertionPoint ends here with the needle left in the port. The
                        // finally block still sends a stop to the dispenser and restores tool 0.
                        return;
                    }

                    // Same element as the injection read at the top of the loop.
                    var injectionItem = injectionSet.Injections[i];

                    double injectionVolume = injectionItem.InjectionVolume;
                    if (_injectionSetMode == InjectionSetMode.TestAll || _injectionSetMode == InjectionSetMode.TestOne)
                    {
                        // In the test modes the volume is replaced by the rate, so the time below
                        // comes out as exactly 1. These modes never start the dispenser.
                        injectionVolume = injectionItem.InjectionRate;
                    }

                    _log.Info($"Performing injection volume of {injectionVolume}, " +
                            $"at injection rate {injectionItem.InjectionRate}, " +
                            $"and dispensing snubber pullback acceleration {injectionSet.InjectionAcceleration}");

                    // Example: volume 10 at rate 2 gives 5.
                    double injectionTimeInSeconds = injectionVolume / injectionItem.InjectionRate;

                    var downwardMagnitude = currentHeightPoint3D - injectionVectorPoint;
                    // The length here is |InsertionDepth|, so this value is depth divided by time.
                    // It is later assigned to _robot.Speed, so the withdraw covers the depth over
                    // the dispense time. Example: depth 5 and time 5 give 1.
                    var minimumTime = downwardMagnitude.Length / injectionTimeInSeconds;

                    var realTravelSpeed = downwardMagnitude.Length / minimumTime;
                    // Example: depth 0.5 at rate 2 and volume 20 gives time 10 and a value of
                    // 0.05, which is raised to 0.1. realTravelSpeed becomes 5; since 5 < 10, the
                    // volume drops to 2×5 = 10 and the time to 5.
                    if (minimumTime < 0.1)
                    {
                        _log.Warn($"Advancing into the port during injection would take {minimumTime} sec, which is too fast; setting minimum of 0.1 and adjusting injection volume.");
                        minimumTime = 0.1;
                        realTravelSpeed = downwardMagnitude.Length / minimumTime;
                        if (realTravelSpeed < injectionTimeInSeconds)
                        {
                            _log.Warn($"Traveling at speed {realTravelSpeed} would be too fast to pass the full injection volume of {injectionTimeInSeconds} into the port");
                            var newInjectionVolume = injectionItem.InjectionRate * realTravelSpeed;
                            _log.Warn($"Decreasing planned injection volume from {injectionVolume} to {newInjectionVolume}.");
                            injectionVolume = newInjectionVolume;
                            injectionTimeInSeconds = injectionVolume / injectionItem.InjectionRate;
                        }
                    }
                    _log.Info($"Injection volume: {injectionTimeInSeconds}");
                    _log.Info($"Downward travel time: {realTravelSpeed}");
                    if (_injectionSetMode == InjectionSetMode.InjectAll || _injectionSetMode == InjectionSetMode.InjectOne)
                    {
                        // The dispense runs on the thread pool and is not awaited, so the withdraw
                        // move below proceeds while fluid is delivered. Its failures are only
                        // logged, never thrown to the caller.
                        Task.Run(async () =>
                        {
                            try
                            {
                                await _puredyneTool.DispenseOrWithdrawAsync(injectionVolume,
                                    injectionSet.InjectionAcceleration, injectionItem.InjectionRate,
                                    DispensingToolDirection.Dispense, DispensingToolStart.Immediately);
                            }
                            catch (Exception dispenseException)
                            {
                                _log.Error("Unable to dispense injection volume: " + dispenseException.Message, dispenseException);
                            }
                        });
                    }

                    _log.Info($"Downward travel speed: {minimumTime}");
                    // The value computed as depth over dispense time becomes the withdraw speed.
                    _robot.Speed = minimumTime;

                    _log.Info($"Setting withdraw snubber back acceleration: {injectionSet.WithdrawAcceleration}");
                    _robot.Acceleration = injectionSet.WithdrawAcceleration;

                    _log.Info($"Final withdraw step position: {portCrossingPoint}");
                    // Withdraw from the insertion point back to the height point.
                    _robot.MoveInLocal(portCrossingPoint.XYZ, portCrossingPoint.UVW.ToPoint3d(), 1);
                    _robot.WaitForStop();

                    _robot.StepDescription = (_injectionSetMode == InjectionSetMode.InjectAll || _injectionSetMode == InjectionSetMode.TestAll)
                        ? $"Injecting injection {i+1} of {iInjectionSetCount}, withdrawing from port"
                        : $"Injecting injection {i+1}, withdrawing from port";
                    _log.Info($"Setting normal travel speed: {ReadOnlyCalibration.Default.Speed}");
                    _robot.Speed = ReadOnlyCalibration.Default.Speed;
                    _log.Info($"Setting withdraw acceleration: {ReadOnlyCalibration.Default.Acceleration}");
                    _robot.Acceleration = ReadOnlyCalibration.Default.Acceleration;

                    _log.Info($"Final withdraw injection perspective: {correctedHeightPoint}");
                    // Returns over the port at the default settings, ready for the next
                    // injection's first move.
                    _robot.MoveInLocal(correctedHeightPoint.XYZ, correctedHeightPoint.UVW.ToPoint3d(), 1);
                    _robot.WaitForStop();

                    if (_injectionSetMode == InjectionSetMode.InjectAll || _injectionSetMode == InjectionSetMode.InjectOne)
                    {
                        // A stop is issued after the withdraw, again without awaiting it.
                        Task.Run(async () =>
                        {
                            try
                            {
                                await _puredyneTool.StopAsync();
                            }
                            catch (Exception stopException)
                            {
                                _log.Error("Unable to stop dispenser: " + stopException.Message, stopException);
                            }
                        });
                    }

                    // In InjectAll, exits on the last index, where the loop condition would end it
                    // anyway.
                    if (_injectionSetMode == InjectionSetMode.InjectAll && i >= iInjectionSetCount - 1)
                    {
                        break;
                    }

                    // Single-injection modes run exactly one iteration, starting at
                    // _singleInjectionIndex.
                    if (_injectionSetMode == InjectionSetMode.InjectOne || _injectionSetMode == InjectionSetMode.TestOne)
                    {
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Logged here and rethrown, so Execute's catch reports it through its own channels
                // as well.
                _log.Error("Unable to perform planar injection: " + ex.Message, ex);
                throw;
            }
            finally
            {
                // Every mode and every exit path sends one more stop, not awaited, so the
                // dispenser is told to stop even after a failure.
                Task.Run(async () =>
                {
                    try
                    {
                        await _puredyneTool.StopAsync();
                    }
                    catch (Exception stopException)
                    {
                        _log.Error("Unable to stop dispenser: " + stopException.Message, stopException);
                    }
                });

                try
                {
                    // Restores tool 0. A failure here is logged and rethrown, replacing any
                    // exception already in flight.
                    _robot.SetTool(0);
                }
                catch (Exception ex)
                {
                    _log.Error("Unable to restore manipulator axis setting." + ex.Message, ex);
                    throw;
                }
            }
        }

        private bool IsPuredyneToolSet()
        {
            return _puredyneTool != null;
        }

        private bool IsEventSenderSet()
        {
            return _eventSender != null;
        }

        private bool IsRobotSet()
        {
            return _robot != null;
        }

        /// <summary>
        /// Performs the same null check as IsRobotSet.
        /// </summary>
        private bool IsRobotAvailable()
        {
            return _robot != null;
        }

        private bool IsRobotStatusOk()
        {
            return _robot.StatusOk;
        }

        private bool IsPrintStateReady()
        {
            // Accepts Off and Calibration; Calibration is the state Execute switches to for the
            // run.
            return _robot.PrintState is PrintStates.Off or PrintStates.Calibration;
        }

        #endregion Private Methods
    }
}

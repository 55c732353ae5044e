using Calbetor.Hardware.MotorController;
using CALBETOR.Core.Geometry;
using BioAssemblyBot.Core.Calibration.Gpio;
using BioAssemblyBot.Core.Gpio;
using BioAssemblyBot.Core.Gpio.Diagnostic;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Physical.Robots;
using BioAssemblyBot.Core.RobotController;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Threading.Tasks;

namespace BioAssemblyBot.Core.Provider
{
    /// <summary>
    /// Main robot arm service covering connection, motion, torque, I/O and print state.
    /// </summary>
    public interface IRobotProvider
    {
        event EventHandler ConnectionStateChanged;
        event EventHandler OnError;
        event PropertyChangedEventHandler PropertyChanged;
        event EventHandler<DigitalValueChangedEventArgs> HepaFanChanged;
        event EventHandler<DiagnosticDigitalInputsChangedEventArgs> RobotDigitalInputsChanged;
        event EventHandler<DiagnosticDigitalOutputsChangedEventArgs> RobotDigitalOutputsChanged;
        event EventHandler ReadyForCommands;
        event EventHandler<RobotControllerInputDigitalEventArgs> OnRobotToolPresenceChangedEvent;
        event EventHandler<RobotControllerInputDigitalEventArgs> OnStorageBayToolPresenceChangedEvent;

        /// <summary>
        /// Starts the provider.
        /// </summary>
        void Run();
        void EnableDelayControllerPowerCycle();
        /// <summary>
        /// Settable print state. The Request methods ask for transitions rather than setting it
        /// directly.
        /// </summary>
        PrintStates PrintState { get; set; }

        void ResetServiceStartDateTime();

        /// <summary>
        /// Request that the current print finish before it ends the next safe moment.
        /// </summary>
        void RequestFinish();
        /// <summary>
        /// The Request methods only ask for pause, resume or cancel and return nothing, so check
        /// PrintState for the result.
        /// </summary>
        void RequestResume();
        void RequestPause();
        void RequestCancel();

        /// <summary>
        /// Does the actual connection of the hardware as arms and the robot controller.
        /// </summary>
        /// <returns>The value is whether it succeeded.</returns>
        bool Connect();
        void Disconnect();

        /// <summary>
        /// Returns whether the soft reset succeeded.
        /// </summary>
        bool SoftResetController();

        /// <summary>
        /// Also resets other hardware. isAutomatic may be null when the reset mode is undetermined.
        /// </summary>
        void HardResetControllerAndOtherHardware(out bool? isAutomatic);

        void SoftResetTipDetector();
        /// <summary>
        /// Whether a hard reset is available for the tip detector. Check it before calling
        /// HardResetTipDetector.
        /// </summary>
        bool HasHardResetTipDetector();

        void HardResetTipDetector();

        bool StatusOk
        {
            get;
        }

        /// <summary>
        /// Disabled while not connected, Faulted on an error or emergency stop, Idle once homed and ready.
        /// </summary>
        GeneralHardwareStatus Status { get; }

        /// <summary>
        /// Whether a move to safety (the home move) has succeeded since the connection was made.
        /// </summary>
        bool IsHomed { get; }

        /// <summary>
        /// A client's pause holds the robot; resuming is the opposite, a move is allowed unless the user terminated.
        /// </summary>
        bool IsClientRequestedPause();
        bool IsClientRequestedResuming();
        bool IsClientRequestedMove();

        /// <summary>
        /// Tool checks of the rollbacks: a tool is on the robot, it is a pipette, it can be dropped in a bay;
        /// the gripper is the current tool; no gripper is among the machine's tools.
        /// </summary>
        bool ToolPipetteExists { get; }
        bool ToolPipetteIsPipetteTool { get; }
        bool ToolPipetteIsDropTool { get; }
        bool GripperIsCurrentTool { get; }
        bool GripperIsNotInstalled { get; }

        DataAccessor DataAccessor { get; }

        bool IsSimulation
        {
            get;
        }

        /// <summary>
        /// Index of the current tool. Change it with SetTool.
        /// </summary>
        int Tool
        {
            get;
        }

        /// <summary>
        /// Gets the raw x, y and z position from the robot controller. These values may differ from worldspace (for example, if a custom work coordinate space is being used locally).
        /// </summary>
        Point3d Position { get; }

        /// <summary>
        /// Position in world space, unlike Position, which is the raw controller value.
        /// </summary>
        Point3d WorldPosition { get; }

        /// <summary>
        /// Returns positions for the given coordinate space index.
        /// </summary>
        Point3d[] GetFullPosition(int coordinateSpace = 0);

        SixAxisPoint GetFullPositionAsSixAxisPoint(int coordinateSpace = 0);

        /// <summary>
        /// Most recent full position, read without querying the controller.
        /// </summary>
        SixAxisPoint LastFullPosition { get; }

        /// <summary>
        /// Defaults to coordinate space 1, while other calls default to 0.
        /// </summary>
        SixAxisPoint WorldPositionToLocal(SixAxisPoint point, int coordinateSpace = 1);
        /// <summary>
        /// Converts a point from one coordinate space index to another.
        /// </summary>
        SixAxisPoint ConvertCoordinate(SixAxisPoint point, int sourceCoordinateSpace, int destinationCoordinateSpace);

        /// <summary>
        /// Per-axis tolerances. The Point3d overload defaults to 0.01, the six-axis overload to
        /// 0.03.
        /// </summary>
        bool IsNear(Point3d point, float xDelta = 0.01f, float yDelta = 0.01f, float zDelta = 0.01f);

        bool IsNear(SixAxisPoint point, float xDelta = 0.03f, float yDelta = 0.03f, float zDelta = 0.03f,
                    float uDelta = 0.03f, float vDelta = 0.03f, float wDelta = 0.03f);

        /// <summary>
        /// Speed, acceleration and rotation settings shape subsequent moves.
        /// </summary>
        double Speed { get; set; }

        double Acceleration { get; set; }

        double RotationSpeed { get; set; }

        double RotationAcceleration { get; set; }

        bool SoftContinuousPathMotionMode { get; set; }

        /// <summary>
        /// Selects the high or low power set. Torque limit calls take powerHigh to choose which set
        /// they affect.
        /// </summary>
        bool PowerHigh { get; set; }

        /// <summary>
        /// The arm moves use when the caller names none.
        /// </summary>
        RobotPartArm DefaultArm { get; }

        bool TorqueControlMode { get; set; }

        /// <summary>
        /// Sets the torque control mode limits. Uses only the high power values.
        /// </summary>
        /// <param name="jointTorqueLimitPercentageList">The joint torque limit percentage list.</param>
        /// <returns>True if successful, false otherwise.</returns>
        bool SetTorqueControlModeLimits(List<int> jointTorqueLimitPercentageList);

        /// <summary>
        /// One percentage per joint for the chosen power level.
        /// </summary>
        bool SetTorqueLimits(bool powerHigh, List<int> jointTorqueLimitPercentageList);

        /// <summary>
        /// Applies a single limit for the chosen power level.
        /// </summary>
        bool SetTorqueLimits(bool powerHigh, int limit);

        /// <summary>
        /// One flag per joint choosing whether reaching the torque limit stops that joint.
        /// </summary>
        bool SetTorqueLimitStop(List<bool> jointStopOnOrOffList);

        /// <summary>
        /// Returns false on failure. The out list holds one percentage per joint.
        /// </summary>
        bool GetTorqueLimits(bool powerHigh, out List<int> jointTorqueLimitPercentageList);

        bool GetTorqueLimitsMax(bool powerHigh, out List<int> jointTorqueLimitPercentageList);

        /// <summary>
        /// Raises every joint to the values GetTorqueLimitsMax reports.
        /// </summary>
        bool SetTorqueLimitsToMax(bool powerHigh);

        bool GetCollisionDetection(out List<bool> collisionDetectionStatusList);

        /// <summary>
        /// Sets collision detection for all joints.
        /// </summary>
        bool SetCollisionDetection(bool state);

        /// <summary>
        /// Sets collision detection for one joint only.
        /// </summary>
        bool SetCollisionDetection(int jointNumber, bool state);

        /// <summary>
        /// Gets a value indicating whether gets whether a working connection has been established with the hardware.
        /// </summary>
        /// <value>Whether or not a connection exists to the hardware.</value>
        bool IsConnected { get; }

        IPEndPoint Address { get; set; }

        /// <summary>
        /// Call before moving, then check IsReadyToMove.
        /// </summary>
        void PrepareToMove();

        bool IsReadyToMove { get; }

        /// <summary>
        /// Move and Go pairs exist throughout. The Go variants add an optional pathToPointIsSafe
        /// flag, which defaults to false or null.
        /// </summary>
        bool MoveRelative(Direction direction, double mm);

        bool GoRelative(Direction direction, double mm, bool? pathToPointIsSafe = false);

        /// <summary>
        /// By default Z moves first and point-to-point motion is allowed.
        /// shouldPowerDown: accepted from the tool measurement's call; its effect is unknown, it has none.
        /// ignoreTool: the current tool is not taken into account (no tall-tool raise first).
        /// safeHeight and isRelative: accepted from the return-tool rollback's call; their effect is unknown, they have none.
        /// </summary>
        bool MoveToSafety(bool pointToPointAllowed = true, bool zMovementAlwaysFirst = true, bool shouldPowerDown = false,
            bool ignoreTool = false, bool safeHeight = false, bool isRelative = false);

        /// <summary>
        /// This method is here for operational convenience. Each point is assigned a label by the operator so that there
        /// is no reliance on double precision point matching by the consumer of the API. Once the arm is moved to the location,
        /// the robot controller associates a label to the point.
        /// </summary>
        bool MoveToPoint(string label);

        /// <summary>
        /// The default coordinate space is 0. RobotPartArm.All moves every part.
        /// </summary>
        bool MoveToPoint(SixAxisPoint point, int coordinateSpace = 0, RobotPartArm arm = RobotPartArm.All);

        /// <summary>
        /// locationCorrection: accepted from the clickwell flip rollback's call; its effect is unknown, it has none.
        /// </summary>
        bool GoToPoint(SixAxisPoint point, int coordinateSpace = 0, RobotPartArm arm = RobotPartArm.All, bool? pathToPointIsSafe = false, bool locationCorrection = false);

        /// <summary>
        /// Continuous path variants blend into the next motion instead of stopping at the point.
        /// </summary>
        bool MoveToPointContinuousPath(SixAxisPoint point, int coordinateSpace = 0, RobotPartArm arm = RobotPartArm.All);

        bool GoToPointContinuousPath(SixAxisPoint point, int coordinateSpace = 0, bool? pathToPointIsSafe = default(bool?));

        bool MoveInLocal(Point3d pt, Point3d uvw, int coordinateSpace = 0,
                         double? rx = default(double?), double? ry = default(double?), double? rz = default(double?),
                         double? tlu = default(double?), RobotPartArm arm = RobotPartArm.All);

        /// <summary>
        /// assumeLocal and power: accepted from the series-200 moves' calls; their effect is unknown, they have none.
        /// </summary>
        bool GoInLocal(Point3d pt, Point3d uvw, int coordinateSpace = 0,
            double? rx = default(double?), double? ry = default(double?), double? rz = default(double?),
            double? tlu = default(double?), RobotPartArm arm = RobotPartArm.All, bool? pathToPointIsSafe = default(bool?),
            bool assumeLocal = false, bool power = false);

        /// <summary>
        /// Has no arm or path-safety parameters, unlike GoInLocal.
        /// </summary>
        bool UnsafeGoInLocal(Point3d pt, Point3d uvw, int coordinateSpace = 0,
            double? rx = default(double?), double? ry = default(double?), double? rz = default(double?),
            double? tlu = default(double?));

        bool MoveInLocalContinuousPath(Point3d pt, Point3d uvw, int coordinateSpace = 0,
                                       double? rx = default(double?), double? ry = default(double?),
                                       double? rz = default(double?), double? tlu = default(double?));

        bool GoInLocalContinuousPath(Point3d pt, Point3d uvw, int coordinateSpace = 0,
            double? rx = default(double?), double? ry = default(double?), double? rz = default(double?),
            double? tlu = default(double?), RobotPartArm arm = RobotPartArm.All, bool? pathToPointIsSafe = default(bool?));

        /// <summary>
        /// Moves while driving the given output channels to the given state after waitDelay.
        /// </summary>
        bool MoveXY(double x, double y, double z, double u, double v, double w, float waitDelay, bool state,
                    IEnumerable<OutputDigitalChannel> channels, int coordinateSpace = 0);

        bool MoveXYContinuousPath(double x, double y, double z, double u, double v, double w, float waitDelay, bool state,
                                  IEnumerable<OutputDigitalChannel> channels, int coordinateSpace = 0);

        bool MoveAuto(string label);
        /// <summary>
        /// The robot arm only moves in it's X, Y and Z axis; the rotation and extension / retraction of position are unaffected.
        /// This method is analogous to the RC+ function Go Here.
        /// </summary>
        /// <param name="label">The programmed label to move the arm to</param>
        /// <returns>Whether or not the the arm moved to its destination.</returns>
        bool GoAuto(string label);

        /// <summary>
        /// Rotates the joint at this index to an absolute angle in degrees.
        /// </summary>
        bool SetRotateJoint(int index, double deg);

        /// <summary>
        /// The arm (named PART_NO_4 in the IAI software) moves parallel to the table top. The extension and orientation (rotation) stays the same.
        /// </summary>
        /// <param name="x">The X.</param>
        /// <param name="y">The Y.</param>
        /// <param name="z">The Z.</param>
        /// <param name="coordinateSpace">The local coordinate space used to address the point.</param>
        /// <returns>Whether the GO HERE command successfully moved the arm to the new position.</returns>
        bool LinearMoveInLocal(double x, double y, double z, int coordinateSpace = 0, RobotPartArm arm = RobotPartArm.All);

        /// <summary>
        /// The arm (named PART_NO_4 in the IAI software) moves parallel to the table top. The extension and orientation (rotation) stays the same.
        /// </summary>
        /// <param name="x">The X.</param>
        /// <param name="y">The Y.</param>
        /// <param name="z">The Z.</param>
        /// <param name="u">The u.</param>
        /// <param name="v">The v.</param>
        /// <param name="w">The w.</param>
        /// <param name="coordinateSpace">The local coordinate space used to address the point.</param>
        /// <returns>Whether the GO HERE command successfully moved the arm to the new position.</returns>
        bool LinearMoveInLocal(double x, double y, double z, double u, double v, double w, int coordinateSpace = 0, RobotPartArm arm = RobotPartArm.All);

        /// <summary>
        /// The arm (named PART_NO_4 in the IAI software) moves parallel to the table top. The extension and orientation (rotation) stays the same.
        /// </summary>
        /// <param name="pt">The point.</param>
        /// <param name="coordinateSpace">The local coordinate space used to address the point.</param>
        /// <returns>Whether the GO HERE command successfully moved the arm to the new position.</returns>
        bool LinearMoveInLocal(Point3d pt, int coordinateSpace = 0, RobotPartArm arm = RobotPartArm.All);

        /// <summary>
        /// Six-axis overload. It also applies u, v and w.
        /// </summary>
        bool LinearMoveInLocal(SixAxisPoint pt, int coordinateSpace = 0, RobotPartArm arm = RobotPartArm.All);

        /// <summary>
        /// Stops when input bit reaches the given state.
        /// </summary>
        bool LinearMoveInLocalUntil(double x, double y, double z, int coordinateSpace, int bit, bool state, double u, double v, double w);

        /// <summary>
        /// Yaws and pitches the wrist.
        /// </summary>
        /// <param name="coordinateSpace">The work coordinate space.</param>
        /// <param name="x">Amount to translate in x.</param>
        /// <param name="y">Amount to translate in y.</param>
        /// <param name="z">Amount to translate in z.</param>
        /// <param name="u">Amount relative to current u to rotate.</param>
        /// <param name="v">Amount relative to current v to rotate.</param>
        /// <param name="w">Amount relative to current w to rotate.</param>
        /// <param name="rx">Amount to rotate about X axis.</param>
        /// <param name="ry">Amount to rotate about Y axis.</param>
        /// <param name="rz">Amount to rotate about Z axis.</param>
        /// <returns>Whether the operation succeeded or not.</returns>
        bool LinearRelativeMoveInLocal(int coordinateSpace = 0, double x = 0.0, double y = 0.0, double z = 0.0,
                                       double u = 0.0, double v = 0.0, double w = 0.0, double rx = 0.0,
                                       double ry = 0.0, double rz = 0.0);

        /// <summary>
        /// Sets the absolute orientation of the wrist to a new orientation.
        /// </summary>
        bool SetAbsoluteOrientation(PointUVW orientation, int coordinateSpace = 0);

        /// <summary>
        /// The coordinate space here is required, with no default.
        /// </summary>
        bool SetAbsoluteOrientation(double u, double v, double w, int coordinateSpace = 0);

        /// <summary>
        /// Looks up a labelled point, in coordinate space 0 by default.
        /// </summary>
        SixAxisPoint GetPoint(string label, int coordinateSpace = 0);
        /// <summary>
        /// Safety position, in coordinate space 0 by default.
        /// </summary>
        SixAxisPoint GetSafety(int coordinateSpace = 0);

        /// <summary>
        /// Description of the current step, settable by callers.
        /// </summary>
        string StepDescription
        {
            get; set;
        }

        /// <summary>
        /// Attempts to cancel a move in progress.
        /// </summary>
        /// <returns>Whether it cancelled the move in progress.</returns>
        bool WaitForStop();

        /// <summary>
        /// Emergency stop and safety state are read-only here.
        /// </summary>
        bool IsEmergencyStopped { get; }

        bool IsSafetyOn { get; }

        DateTime StartTime { get; set; }

        /// <summary>
        /// Brake states are per joint. The setter takes a joint index while the getter takes a
        /// joint number.
        /// </summary>
        List<int> GetAutomatedBrakes();
        bool GetAutomatedBrake(int jointNumber);

        bool SetAutomatedBrake(int jointIndex, bool value);

        bool GetDigitalOutput(int outputNumber);

        DiagnosticDigitalOutputsChangedEventArgs GetDigitalOutputs();

        bool SetDigitalOutput(int outputNumber, bool isOn);

        /// <summary>
        /// Retrying variant of SetDigitalOutput. Returns whether it succeeded.
        /// </summary>
        Task<bool> SetDigitalOutputRetryAsync(int outputNumber, bool isOn);

        Task<bool> SetOutputAsync(int outputNumber, bool isOn);

        bool GetDigitalInput(int inputNumber);

        DiagnosticDigitalInputsChangedEventArgs GetDigitalInputs();

        /// <summary>
        /// Executes a raw string against the Controller.
        /// </summary>
        /// <param name="output">The raw string to be executed.</param>
        string Print(string output);

        /// <summary>
        /// The argument selects the coordinate space.
        /// </summary>
        string PrintCurrentPosition(int worldSpace);

        void SetTool(int tool = 0);

        /// <summary>
        /// Defines the tool with this index from an offset and orientation. Select it afterwards
        /// with SetTool.
        /// </summary>
        bool DefineTool(int toolIndex, Point3d offset, PointUVW orientation);

        /// <summary>
        /// Validates and prepares a point path. The second out flag reports whether all points lie
        /// within safe bounds.
        /// </summary>
        bool PreparePath(IReadOnlyList<SixAxisPoint> points, double robotCurveRepeatability,
                         double waitDelay, double earlyRetractLength, bool state, IEnumerable<OutputDigitalChannel> channels,
                         out PreparedPath preparedPath, out bool preparedPathPointsValidForSafeBounds);

        /// <summary>
        /// Checks a point against the allowed movement space.
        /// </summary>
        bool PointValidForAllowedMovementSpace(Point3d point);

        /// <summary>
        /// Checks a point against the printable region, which is separate from the allowed movement
        /// space.
        /// </summary>
        bool PointValidForPrint(Point3d point);

        Robot Robot { get; set; }

        SixAxisPoint GetLocalDef(int lcsNumber);

        /// <summary>
        /// When useXAxisAlignment is null, no alignment choice is given.
        /// </summary>
        void DefineLocalCoordinateSystem(int lcsNumber, SixAxisPoint origin, SixAxisPoint xAxis, SixAxisPoint yAxis, bool? useXAxisAlignment);

        bool Motor { get; set; }

        List<RobotHealth> GetHealth();

        void SetGpioManager(IGpioManager manager);

        /// <summary>
        /// Checks one part alarm for a given robot and joint.
        /// </summary>
        bool IsHealthAlarmOn(int robotNumber, RobotPart partAlarm, int jointNumber);

        /// <summary>
        /// Clears the peak values that PeakTorque returns.
        /// </summary>
        void PeakTorqueClear();

        double[] PeakTorque();

    }

    /// <summary>
    /// None is 0, so path dispensing is off by default.
    /// </summary>
    public enum PathDispensingMode
    {
        None, StartDispensing, StartAndStopDispensing, StopDispensing
    }

    /// <summary>
    /// Members serialize by name through the data contract. Ready is pinned to 0 as the default
    /// state.
    /// </summary>
    [System.Runtime.Serialization.DataContract]
    public enum PrintStates
    {
        [System.Runtime.Serialization.EnumMember]
        Ready = 0, [System.Runtime.Serialization.EnumMember]
        WaitingToPause, [System.Runtime.Serialization.EnumMember]
        Paused, [System.Runtime.Serialization.EnumMember]
        Printing, [System.Runtime.Serialization.EnumMember]
        Calibration, [System.Runtime.Serialization.EnumMember]
        MaterialChange, [System.Runtime.Serialization.EnumMember]
        Estop, [System.Runtime.Serialization.EnumMember]
        Error, [System.Runtime.Serialization.EnumMember]
        Function, [System.Runtime.Serialization.EnumMember]
        Finishing, [System.Runtime.Serialization.EnumMember]
        None, [System.Runtime.Serialization.EnumMember]
        SystemFault, [System.Runtime.Serialization.EnumMember]
        Busy, [System.Runtime.Serialization.EnumMember]
        Idle, [System.Runtime.Serialization.EnumMember]
        Dispensing, [System.Runtime.Serialization.EnumMember]
        Running, [System.Runtime.Serialization.EnumMember]
        Off, [System.Runtime.Serialization.EnumMember]
        Unknown,
    }
}

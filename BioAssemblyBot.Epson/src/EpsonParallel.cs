using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using BioAssemblyBot.Core;
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.Calibration.Gpio;
using BioAssemblyBot.Core.Gpio;
using BioAssemblyBot.Core.Gpio.Diagnostic;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Physical.Robots;
using BioAssemblyBot.Core.Provider;
using BioAssemblyBot.Core.RobotController;
using BioAssemblyBot.Epson.Clients;
using BioAssemblyBot.Epson.SpelOffsets;
using BioAssemblyBot.Epson.SpelPoints;
using CALBETOR.Core.Geometry;

namespace BioAssemblyBot.Epson
{
	/// <summary>
	/// Live and Simulator Epson ReadyRobot access.
	/// </summary>
	/// <seealso cref="Robot"/>
	public class EpsonParallel : IEpsonRobot, IRobotProvider, INotifyPropertyChanged
	{
		/// <summary>
		/// For access to current Printer calibrations.
		/// </summary>
		private readonly CalibrationValues _calibration;
		private readonly IPEndPoint _spelEndPoint;
		private readonly IPEndPoint _statusEndPoint;
		private readonly IPEndPoint _healthEndPoint;
		private readonly IPEndPoint _pointsEndPoint;
		private readonly RemoteEthernetClient _remoteEthernetClient;
		private DateTime _robotServiceStartDateTime;
		private bool _delayRobotControllerStartup;

		private StreamingStatusClient _statusClient;
		private StreamingHealthClient _healthClient;
		private SpelClient _spelClient;
		private PointsClient _pointsClient;

		private IGpioManager _gpioManager;
		private PrintStates _printState;
		private bool _isConnected;

		private int? _epsonVersionMajor;
		private int? _epsonVersionMinor;
		private int? _epsonVersionBuild;
		private int? _epsonVersionRevision;

		private SixAxisPoint _lastFullPosition;
		private RobotControlParameterEvent<bool> _motor;
		private RobotControlParameterEvent<bool> _pwrHigh;
		private RobotControlParameterEvent<double> _speed;
		private RobotControlParameterEvent<double> _accel;
		private RobotControlParameterEvent<int> _tool;
		private RobotControlParameterEvent<RobotToolDefinition> _toolDefinition;
		private RobotControlParameterEvent<bool> _collisionDetectStatusList;
		private RobotControlParameterEvent<double> _rotationSpeed;
		private RobotControlParameterEvent<double> _rotationAccel;
		private SixAxisPoint _safety;
		private SixAxisPoint _safetyLocal;
		private PrintStates _pausePreviousPrinterState;
		private readonly bool _isSimulation;
		private bool _terminateOnUserRequest;
		private bool _isHomed;
		private Robot _machine;

		private readonly ILog log = LogManager.GetLogger(typeof(EpsonParallel));
		private readonly object _updateLock = new object();
		private readonly object _spelStatusStreamingLock = new object();
		private readonly object _healthClientStreamingLock = new object();
		private readonly object _reconnectLock = new object();

		private DateTime _startTime = DateTime.Now;
		private string _stepDescription = String.Empty;
		private DateTime _resetFeaturesLastPerformed = DateTime.MinValue;
		private DateTime _hardResetControllerLastPerformed = DateTime.MinValue;
		private string _pausePreviousStepDescription = string.Empty;

		private readonly Regex _toolPattern = new Regex(@"Tool\s+(\d+)", RegexOptions.Compiled);
		private readonly Regex _ctlSpdPattern = new Regex(@"(\d+\.?\d+)", RegexOptions.Compiled);
		private readonly Regex _ctlMotorPattern = new Regex(@"\((0|1)\)", RegexOptions.Compiled);
		private readonly Regex _ctlPwrPattern = new Regex(@"\((0|1)\)", RegexOptions.Compiled);
		private readonly Regex _sfwPathPattern = new Regex(@"\((0|1)\)", RegexOptions.Compiled);
		private readonly Regex _ctlTrqPattern = new Regex(@"\((0|1)\)", RegexOptions.Compiled);
		private readonly Regex _dateRegex = new Regex(@"^\s+(\d+)\r", RegexOptions.Compiled);
		private readonly Regex _fullPointPattern = new Regex(@"\(([-0-9\.]+),\s*([-0-9\.]+),\s*([-0-9\.]+)\)\s*\(([-0-9\.]+),\s*([-0-9\.]+),\s*([-0-9\.]+)\)\s*(-?1)?.*$", RegexOptions.Compiled);
		private readonly Regex _brakePattern = new Regex(@"\((0|1)\)", RegexOptions.Compiled);
		private readonly Regex _digitalIoPattern = new Regex(@"\((0|1)\)", RegexOptions.Compiled);
		private readonly Regex _collisionDetectPattern = new Regex(@"CU 1,\((0|1)\), CU 2,\((0|1)\), CU 3,\((0|1)\), CU 4,\((0|1)\), CU 5,\((0|1)\), CU 6,\((0|1)\)", RegexOptions.Compiled);
		private readonly Regex _versionPattern = new Regex(@"(\d+)", RegexOptions.Compiled);
		private readonly Regex _trqPattern = new Regex(@"\((-?\d+)\)");
		private readonly Regex _lcsPattern = new Regex(@"\(([-0-9\.]+),\s*([-0-9\.]+),\s*([-0-9\.]+)\)\s+\(([-0-9\.]+),\s*([-0-9\.]+),\s*([-0-9\.]+)\)", RegexOptions.Compiled);
		private readonly Regex _digitalInputsRegex = new Regex("(?<=^|,)\\s*?[^,]+?(?=,|$)");

		/// <summary>
		/// Creates the robot access and subscribes to the remote ethernet client state.
		/// </summary>
		public EpsonParallel(IPEndPoint remoteEthernetEndPoint, string remoteEthernetPassword, IPEndPoint spelEndPoint, IPEndPoint statusEndPoint, IPEndPoint pointsEndPoint, IPEndPoint healthEndPoint, CalibrationValues calibration, bool isSimulation = false)
		{
			this._spelEndPoint = spelEndPoint;
			this._statusEndPoint = statusEndPoint;
			this._healthEndPoint = healthEndPoint;
			this._pointsEndPoint = pointsEndPoint;
			this._calibration = calibration;
			this._isSimulation = isSimulation;

			if (remoteEthernetEndPoint == null)
				throw new ArgumentNullException(nameof(remoteEthernetEndPoint));
			if (this._spelEndPoint == null)
				throw new ArgumentNullException(nameof(spelEndPoint));
			if (this._statusEndPoint == null)
				throw new ArgumentNullException(nameof(statusEndPoint));
			if (this._pointsEndPoint == null)
				throw new ArgumentNullException(nameof(pointsEndPoint));
			if (this._calibration == null)
				throw new ArgumentNullException(nameof(calibration));

			this._robotServiceStartDateTime = DateTime.Now;
			this._remoteEthernetClient = new RemoteEthernetClient(remoteEthernetEndPoint, remoteEthernetPassword);
			this._remoteEthernetClient.Connected += HandleOnConnected;
			this._remoteEthernetClient.Disconnected += HandleOnDisconnected;
			this._remoteEthernetClient.EmergencyStopActivated += HandleEmergencyStopActivated;
			this._remoteEthernetClient.EmergencyStopDeactivated += HandleEmergencyStopDeactivated;
			this._remoteEthernetClient.SafeguardActivated += HandleSafetyActivated;
			this._remoteEthernetClient.SafeguardDeactivated += HandleSafetyDeactivated;
			this._remoteEthernetClient.ErrorOccurred += HandleOnError;
			this._remoteEthernetClient.ErrorCleared += HandleOnErrorCleared;
			this._remoteEthernetClient.FailedToConnect += HandleFailedToConnect;
			this._remoteEthernetClient.StartedBackgroundTasks += HandleStartedBackgroundTasks;
		}

		/// <summary>
		/// The SPEL client, unavailable while the emergency stop or the safeguard is active.
		/// </summary>
		private SpelClient SpelClient
		{
			get
			{
				// Returns null while the emergency stop or the safeguard is active; callers that
				// dereference it without a check then throw NullReferenceException.
				if (IsEmergencyStopped || IsSafetyOn)
					return null;

				return this._spelClient;
			}
		}

		/// <summary>
		/// Invokes after connection is successfully established.
		/// On Reconnection Task Start.
		/// </summary>
		public event EventHandler ConnectionStateChanged;

		/// <summary>
		/// Alert for errors to start Service Mode.
		/// </summary>
		public event EventHandler OnError;

		/// <summary>
		/// For simulator access to high information, including ProgressPercentage.
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// For new Fume Extraction Fan state.
		/// </summary>
		public event EventHandler<DigitalValueChangedEventArgs> HepaFanChanged;

		/// <summary>
		/// Upon forced update by user or occasional timer request.
		/// </summary>
		public event EventHandler<DiagnosticDigitalInputsChangedEventArgs> RobotDigitalInputsChanged;

		/// <summary>
		/// Upon forced update by user or occasional timer request.
		/// </summary>
		public event EventHandler<DiagnosticDigitalOutputsChangedEventArgs> RobotDigitalOutputsChanged;

		/// <summary>
		/// Raise event when our tool is no longer detected.
		/// </summary>
		public event EventHandler<RobotControllerInputDigitalEventArgs> OnRobotToolPresenceChangedEvent;

		/// <summary>
		/// Raise event when our tool is no longer detected in the storage bay.
		/// </summary>
		public event EventHandler<RobotControllerInputDigitalEventArgs> OnStorageBayToolPresenceChangedEvent;

		/// <summary>
		/// When Client Streaming becomes successful.
		/// </summary>
		public event EventHandler ReadyForCommands;

		/// <summary>
		/// Current state of Printer,
		/// visualized throughout the UI and for important Printer logic throughout.
		/// </summary>
		/// <seealso cref="Robot.CanSetNPrint"/>
		/// <seealso cref="PrintState"/>
		public PrintStates PrintState
		{
			get => this._printState;
			set
			{
				lock (this._updateLock)
				{
					// The comparison and the assignment are locked together, so two threads
					// setting the same state raise only one notification.
					if (this._printState == value)
						return;
					this._printState = value;
				}

				try
				{
					// A listener's exception is logged rather than passed on, so a faulty UI
					// handler cannot break the state change.
					this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PrintState)));
				}
				catch (Exception ex)
				{
					log.Error(nameof(PrintState), ex);
				}
			}
		}

		/// <inheritdoc cref="IRobotProvider.StatusOk"/>
		public bool StatusOk
		{
			get
			{
				if (!IsConnected)
					return false;

				var epsonControllerStatus = GetStatus();
				return epsonControllerStatus.Ready || epsonControllerStatus.Running;
			}
		}

		/// <inheritdoc cref="IRobotProvider.Status"/>
		public GeneralHardwareStatus Status
		{
			get
			{
				if (!IsConnected)
					return GeneralHardwareStatus.Disabled;
				if (IsEmergencyStopped || PrintState == PrintStates.Error || PrintState == PrintStates.Estop)
					return GeneralHardwareStatus.Faulted;
				return StatusOk && IsHomed ? GeneralHardwareStatus.Idle : GeneralHardwareStatus.NotReady;
			}
		}

		/// <inheritdoc cref="IRobotProvider.IsHomed"/>
		public bool IsHomed => this._isHomed;

		/// <inheritdoc cref="IRobotProvider.IsClientRequestedPause"/>
		public bool IsClientRequestedPause() => PrintState == PrintStates.Paused || PrintState == PrintStates.WaitingToPause;

		/// <inheritdoc cref="IRobotProvider.IsClientRequestedResuming"/>
		public bool IsClientRequestedResuming() => !IsClientRequestedPause();

		/// <inheritdoc cref="IRobotProvider.IsClientRequestedMove"/>
		public bool IsClientRequestedMove() => !TerminatedByUser;

		/// <inheritdoc cref="IRobotProvider.ToolPipetteExists"/>
		public bool ToolPipetteExists => this.Robot?.CurrentTool(false) != null;

		/// <inheritdoc cref="IRobotProvider.ToolPipetteIsPipetteTool"/>
		public bool ToolPipetteIsPipetteTool => this.Robot?.CurrentTool(false)?.ToolType is ToolType.AmbientPipette or ToolType.AmbientPipette8Channel;

		/// <inheritdoc cref="IRobotProvider.ToolPipetteIsDropTool"/>
		public bool ToolPipetteIsDropTool
		{
			get
			{
				var tool = this.Robot?.CurrentTool(false);
				return tool != null && this.Robot.PhysicalProvider.StorageBays.Any(b => tool.IsAppropriateStorageBay(b.Number) && !b.DisallowedToolTypes.Contains(tool.ToolType));
			}
		}

		/// <inheritdoc cref="IRobotProvider.GripperIsCurrentTool"/>
		public bool GripperIsCurrentTool => this.Robot?.CurrentTool(false)?.ToolType is ToolType.PipetteGripper or ToolType.AmbientTissueGripper;

		/// <inheritdoc cref="IRobotProvider.GripperIsNotInstalled"/>
		public bool GripperIsNotInstalled => this.Robot?.PhysicalProvider?.Tools.Any(t => t.ToolType is ToolType.PipetteGripper or ToolType.AmbientTissueGripper) != true;

		/// <inheritdoc cref="IRobotProvider.DataAccessor"/>
		public DataAccessor DataAccessor { get; } = new DataAccessor();

		/// <inheritdoc cref="IRobotProvider.IsSimulation"/>
		public bool IsSimulation => this._isSimulation;

		/// <inheritdoc cref="IRobotProvider.IsConnected"/>
		public bool IsConnected
		{
			get => this._isConnected;
			private set
			{
				if (this._isConnected == value)
					return;

				// Any change of connection clears all cached control parameters, because the
				// controller may have reset while the link was down.
				LogSoftReset();
				this._isConnected = value;
				this._isHomed = false;
				// ConsistencyCheck runs on the thread pool, so PrintState is updated after this
				// setter returns and may be seen after ConnectionStateChanged.
				_ = Task.Run(new Action(ConsistencyCheck));

				this.ConnectionStateChanged?.Invoke(this, new EventArgs());
			}
		}

		/// <inheritdoc cref="IRobotProvider.IsEmergencyStopped"/>
		public bool IsEmergencyStopped => this._remoteEthernetClient.Status.EStop;

		/// <inheritdoc cref="IRobotProvider.IsSafetyOn"/>
		public bool IsSafetyOn => this._remoteEthernetClient.Status.Safeguard || (this._gpioManager != null && !this._gpioManager.AllSafetyElements());

		/// <inheritdoc cref="IRobotProvider.StartTime"/>
		public DateTime StartTime
		{
			get => this._startTime;
			set
			{
				if (this._startTime == value)
					return;

				this._startTime = value;
				this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StartTime)));
			}
		}

		/// <inheritdoc cref="IRobotProvider.TerminatedByUser"/>
		public bool TerminatedByUser
		{
			get => this._terminateOnUserRequest;
			set => this._terminateOnUserRequest = value;
		}

		/// <inheritdoc cref="IRobotProvider.StepDescription"/>
		public string StepDescription
		{
			get => this._stepDescription;
			set
			{
				if (this._stepDescription == value)
					return;

				this._stepDescription = value;
				try
				{
					this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StepDescription)));
				}
				catch (Exception ex)
				{
					log.Error(nameof(PrintState), ex);
				}
			}
		}

		/// <inheritdoc cref="IRobotProvider.Address"/>
		public IPEndPoint Address
		{
			get => throw new NotSupportedException();
			set => throw new NotSupportedException();
		}

		/// <inheritdoc cref="IEpsonRobot.Tool"/>
		public int Tool
		{
			get
			{
				var toolResponse = SpelClient.SendSpelCommand("TLSET(1)", false);
				if (SpelClient.IsSpelErrorResponse(toolResponse))
					throw new RobotException(SpelClient.GetResponseError(toolResponse));

				return int.Parse(this._toolPattern.Match(toolResponse).Groups[1].Value);
			}
		}

		/// <inheritdoc cref="IRobotProvider.Speed"/>
		public double Speed
		{
			get
			{
				var speedResponse = SpelClient.SendSpelCommand("CU 4", false);
				if (SpelClient.IsSpelErrorResponse(speedResponse))
					throw new RobotException(SpelClient.GetResponseError(speedResponse));

				return double.Parse(this._ctlSpdPattern.Match(speedResponse).Groups[1].Value, CultureInfo.InvariantCulture);
			}
			set
			{
				if (value < 0.1)
					throw new ArgumentException($"Cannot change the speed to a value of: {value}, min: {0.1}");
				if (value > this.Robot.MaximumSpeed)
					throw new ArgumentException($"Cannot change the speed to a value of: {value}, max: {this.Robot.MaximumSpeed}");

				// The cached value is compared before any command, so the controller is never
				// asked twice for the same speed; the cache is cleared when the motor turns on, on
				// a soft reset, and on any connection change.
				if (this._speed != null && this._speed.Value == value)
				{
					log.Debug($"No need to set the speed to {value} since it is at the currently set value, {this._speed.Value}, which was set at {this._speed.WhenSet}.");
					return;
				}

				// SPEED is sent first; CP is then sent as a whole-number percentage of
				// MaximumSpeed, raised to at least 1. Example: 25 of a maximum of 200 gives CP 12.
				var speedResponse = SpelClient.SendSpelCommand($"SPEED {value}", false);
				if (SpelClient.IsSpelErrorResponse(speedResponse))
					throw new RobotException(SpelClient.GetResponseError(speedResponse) + $" While changing speed to {value}");

				// Truncates rather than rounds, so 0.99 percent becomes 0 and is then raised to 1.
				var finalSpeed = (int)((value / this.Robot.MaximumSpeed) * 100);
				if (finalSpeed < 1)
					finalSpeed = 1;

				speedResponse = SpelClient.SendSpelCommand($"CP {finalSpeed}", false);
				if (SpelClient.IsSpelErrorResponse(speedResponse))
					throw new RobotException(SpelClient.GetResponseError(speedResponse) + $" While changing percent of speed to {finalSpeed}");

				this._speed = new RobotControlParameterEvent<double>(value);
			}
		}

		/// <inheritdoc cref="IRobotProvider.RotationSpeed"/>
		public double RotationSpeed
		{
			get
			{
				var rotationSpeedResponse = SpelClient.SendSpelCommand("GR SPEED", false);
				if (SpelClient.IsSpelErrorResponse(rotationSpeedResponse))
					throw new RobotException(SpelClient.GetResponseError(rotationSpeedResponse));

				return double.Parse(this._ctlSpdPattern.Match(rotationSpeedResponse).Groups[1].Value, CultureInfo.InvariantCulture);
			}
			set
			{
				if (value < 0.1)
					throw new ArgumentException(nameof(value));
				if (value > this.Robot.MaximumRotationalSpeed)
					throw new ArgumentException(nameof(value));

				if (this._rotationSpeed != null && this._rotationSpeed.Value == value)
				{
					log.Debug($"No need to set the rotation value to {value} since it is at the currently set value, {this._rotationSpeed.Value}, which was set at {this._rotationSpeed.WhenSet}.");
					return;
				}

				var rotationSpeedResponse = SpelClient.SendSpelCommand($"GR SPEED={value}", false);
				if (SpelClient.IsSpelErrorResponse(rotationSpeedResponse))
					throw new RobotException(SpelClient.GetResponseError(rotationSpeedResponse) + $" While changing rotation speed to {value}");

				this._rotationSpeed = new RobotControlParameterEvent<double>(value);
			}
		}

		/// <inheritdoc cref="IRobotProvider.RotationAcceleration"/>
		public double RotationAcceleration
		{
			get
			{
				var rotationAccelResponse = SpelClient.SendSpelCommand("GR ACCEL", false);
				if (SpelClient.IsSpelErrorResponse(rotationAccelResponse))
					throw new RobotException(SpelClient.GetResponseError(rotationAccelResponse));

				return double.Parse(this._ctlSpdPattern.Match(rotationAccelResponse).Groups[1].Value, CultureInfo.InvariantCulture);
			}
			set
			{
				if (value < 0.1)
					throw new ArgumentException(nameof(value));
				if (value > this.Robot.MaximumRotationalAcceleration)
					throw new ArgumentException(nameof(value));

				if (this._rotationAccel != null && this._rotationAccel.Value == value)
				{
					log.Debug($"No need to set the rotation value to {value} since it is at the currently set value, {this._rotationAccel.Value}, which was set at {this._rotationAccel.WhenSet}.");
					return;
				}

				var rotationAccelResponse = SpelClient.SendSpelCommand($"GR ACCEL={value}", false);
				if (SpelClient.IsSpelErrorResponse(rotationAccelResponse))
					throw new RobotException(SpelClient.GetResponseError(rotationAccelResponse) + $" While changing rotational acceleration to {value}");

				this._rotationAccel = new RobotControlParameterEvent<double>(value);
			}
		}

		/// <inheritdoc cref="IRobotProvider.Acceleration"/>
		public double Acceleration
		{
			get
			{
				var accelResponse = SpelClient.SendSpelCommand("ACCEL", false);
				if (SpelClient.IsSpelErrorResponse(accelResponse))
					throw new RobotException(SpelClient.GetResponseError(accelResponse));

				return double.Parse(this._ctlSpdPattern.Match(accelResponse).Groups[1].Value, CultureInfo.InvariantCulture);
			}
			set
			{
				if (value < 0.1)
					throw new ArgumentException(nameof(value));
				if (value > this.Robot.MaximumAcceleration)
					throw new ArgumentException(nameof(value));

				if (this._accel != null && this._accel.Value == value)
				{
					log.Debug($"No need to set the acceleration to {value} since it is at the currently set value, {this._accel.Value}, which was set at {this._accel.WhenSet}.");
					return;
				}

				var accelResponse = SpelClient.SendSpelCommand($"ACCEL {value}", false);
				if (SpelClient.IsSpelErrorResponse(accelResponse))
					throw new RobotException(SpelClient.GetResponseError(accelResponse) + $" While changing acceleration to {value}");

				// The acceleration percentage is computed the same way as the speed percentage and
				// sent for both values of CP.
				var finalAccel = (int)((value / this.Robot.MaximumAcceleration) * 100);
				if (finalAccel < 1)
					finalAccel = 1;

				accelResponse = SpelClient.SendSpelCommand($"CP {finalAccel},{finalAccel}", false);
				if (SpelClient.IsSpelErrorResponse(accelResponse))
					throw new RobotException(SpelClient.GetResponseError(accelResponse) + $" While changing percent of acceleration {finalAccel},{finalAccel}");

				this._accel = new RobotControlParameterEvent<double>(value);
			}
		}

		/// <inheritdoc cref="IEpsonRobot.Motor"/>
		/// <exception cref="InvalidOperationException"/>
		public bool Motor
		{
			get
			{
				var client = SpelClient;
				if (client == null)
					throw new InvalidOperationException("cannot get motor status while dis-connected");

				var motorResponse = client.SendSpelCommand("CU 0, 1", false);
				if (SpelClient.IsSpelErrorResponse(motorResponse))
					throw new RobotException(client.GetResponseError(motorResponse));

				// The motor query reads the value in parentheses; any other response counts as
				// off.
				var set = this._ctlMotorPattern.Match(motorResponse).Groups[1].Value == "1";
				return set;
			}
			set
			{
				// Skips the command when the cached value already matches, and otherwise reads the
				// live motor state, which can throw when the SPEL client is unavailable.
				if (this._motor != null && this._motor.Value == value)
				{
					log.Debug($"No need to set the motor to {value} since it is currently set at {this._motor.Value}, which was set at {this._motor.WhenSet}.");
					return;
				}
				else if (value == Motor)
				{
					return;
				}

				var motorResponse = SpelClient.SendSpelCommand("MOTOR " + (value ? "ON" : "OFF"), false);
				if (SpelClient.IsSpelErrorResponse(motorResponse))
					throw new RobotException(SpelClient.GetResponseError(motorResponse) + $" While setting motor to {value}");

				this._motor = new RobotControlParameterEvent<bool>(value);
				// Turning the motor on resets the controller's motion parameters, so the cached
				// values are cleared and power high is recorded as off, forcing the next setters
				// to send their commands again.
				if (value)
				{
					this._speed = null;
					this._accel = null;
					this._rotationSpeed = null;
					this._rotationAccel = null;
					this._pwrHigh = new RobotControlParameterEvent<bool>(false);
				}
			}
		}

		/// <inheritdoc cref="IEpsonRobot.SoftContinuousPathMotionMode"/>
		public bool SoftContinuousPathMotionMode
		{
			get
			{
				var pathResponse = SpelClient.SendSpelCommand("SFW 0", false);
				if (SpelClient.IsSpelErrorResponse(pathResponse))
					throw new RobotException(SpelClient.GetResponseError(pathResponse));

				var set = this._sfwPathPattern.Match(pathResponse).Groups[1].Value == "1";
				return set;
			}
			set
			{
				var pathResponse = SpelClient.SendSpelCommand("SFW 0," + (value ? "ON" : "OFF"), false);
				if (SpelClient.IsSpelErrorResponse(pathResponse))
					throw new RobotException(SpelClient.GetResponseError(pathResponse) + $" While setting path SFW to {value}");
			}
		}

		/// <inheritdoc cref="IEpsonRobot.PowerHigh"/>
		public bool PowerHigh
		{
			get
			{
				var pwrResponse = SpelClient.SendSpelCommand("CU 0", false);
				if (SpelClient.IsSpelErrorResponse(pwrResponse))
					throw new RobotException(SpelClient.GetResponseError(pwrResponse));

				var set = this._ctlPwrPattern.Match(pwrResponse).Groups[1].Value == "1";
				return set;
			}
			set
			{
				if (this._pwrHigh != null && this._pwrHigh.Value == value)
				{
					log.Debug($"No need to set the power high to {value} since it is at the value set at {this._pwrHigh.WhenSet} which is {this._pwrHigh.Value}.");
					return;
				}

				var pwrResponse = SpelClient.SendSpelCommand($"CU 0, {(value ? "1" : "0")}", false);
				if (SpelClient.IsSpelErrorResponse(pwrResponse))
					throw new RobotException(SpelClient.GetResponseError(pwrResponse) + $" While setting power high to {value}");

				this._pwrHigh = new RobotControlParameterEvent<bool>(value);
			}
		}

		/// <inheritdoc cref="IEpsonRobot.TorqueControlMode"/>
		public bool TorqueControlMode
		{
			get
			{
				var trqResponse = SpelClient.SendSpelCommand("CU 7, 2, 0, 7", false);
				// Strips the echoed command text and the line end, and treats only exactly "(1)" as
				// on; the error response is not checked here.
				var clean = trqResponse.Replace("CU 7, 2, 0, 7", String.Empty).Trim();
				var set = clean == "(1)";
				return set;
			}
			set
			{
				var trqResponse = SpelClient.SendSpelCommand("CU 7, 2, 0, " + (value ? "ON" : "OFF"), false);
				if (SpelClient.IsSpelErrorResponse(trqResponse))
					throw new RobotException($"While setting torque control mode to {value}");
			}
		}

		/// <summary>
		/// Torque mode is either "High" or "Low" power.
		/// </summary>
		public bool Torque
		{
			get
			{
				var trqResponse = SpelClient.SendSpelCommand("CU 7, 2, 0, 7", false);
				if (SpelClient.IsSpelErrorResponse(trqResponse))
					throw new RobotException(SpelClient.GetResponseError(trqResponse));

				// This property reads "0" as true, the reverse of TorqueControlMode, even though
				// both query the same command.
				var set = this._ctlTrqPattern.Match(trqResponse).Groups[1].Value == "0";
				return set;
			}
			set
			{
				var trqResponse = SpelClient.SendSpelCommand("CU 7, 2, 0, " + (value ? "ON" : "OFF"), false);
				if (SpelClient.IsSpelErrorResponse(trqResponse))
					throw new RobotException(SpelClient.GetResponseError(trqResponse) + $" While setting torque high to {value}");
			}
		}

		/// <inheritdoc cref="IEpsonRobot.Position"/>
		public Point3d Position
		{
			get
			{
				var pointResponse = SpelClient.SendSpelCommand("WHERE(LOCAL_0)", false);
				if (SpelClient.IsSpelErrorResponse(pointResponse))
					throw new RobotException(SpelClient.GetResponseError(pointResponse));

				var match = this._fullPointPattern.Match(pointResponse);

				return new Point3d(double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture), double.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture), double.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture));
			}
		}

		/// <inheritdoc cref="IEpsonRobot.WorldPosition"/>
		public Point3d WorldPosition
		{
			get
			{
				var pointResponse = SpelClient.SendSpelCommand("WHERE(WORLD)", false);
				if (SpelClient.IsSpelErrorResponse(pointResponse))
					throw new RobotException(SpelClient.GetResponseError(pointResponse));

				var match = this._fullPointPattern.Match(pointResponse);

				return new Point3d(double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture), double.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture), double.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture));
			}
		}

		/// <inheritdoc cref="IEpsonRobot.GetFullPosition(int)"/>
		public Point3d[] GetFullPosition(int coordinateSpace)
		{
			if (coordinateSpace < 0)
				throw new ArgumentException("coordinate space must be 0 or above for this command, LOCAL(0), WORLD(1), or LCS(2+)");

			var pointResponse = SpelClient.SendSpelCommand($"WHERE({coordinateSpace})", false);
			if (SpelClient.IsSpelErrorResponse(pointResponse))
				throw new RobotException(SpelClient.GetResponseError(pointResponse));

			var match = this._fullPointPattern.Match(pointResponse);

			return new[]
			{
				new Point3d(double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture), double.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture), double.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture)),
				new Point3d(double.Parse(match.Groups[4].Value, CultureInfo.InvariantCulture), double.Parse(match.Groups[5].Value, CultureInfo.InvariantCulture), double.Parse(match.Groups[6].Value, CultureInfo.InvariantCulture))
			};
		}

		/// <summary>
		/// The right arm: this provider's moves default to it, and GetArm sends it for All.
		/// </summary>
		public RobotPartArm DefaultArm => RobotPartArm.Righty;

		/// <summary>
		/// Correct Shoulder Sign.
		/// </summary>
		/// <param name="value">the string to convert to an arm</param>
		/// <returns><see cref="RobotPartArm"/></returns>
		/// <exception cref="NotSupportedException"></exception>
		private RobotPartArm GetArm(string value)
		{
			switch (value)
			{
				case "-1":
					return RobotPartArm.Righty;
				case "1":
					return RobotPartArm.Lefty;
				default:
					throw new NotSupportedException("Not a recognized shoulder value, '1' = lefty, '-1' = righty: " + value + ".");
			}
		}

		/// <summary>
		/// Correct Shoulder Sign.
		/// </summary>
		/// <param name="value">the arm value</param>
		/// <returns>string</returns>
		/// <exception cref="NotSupportedException"></exception>
		private string GetArm(RobotPartArm value)
		{
			switch (value)
			{
				// All is what callers through IRobotProvider pass when they name no arm; this
				// provider's own default is the right arm.
				case RobotPartArm.All:
				case RobotPartArm.Righty:
					return "-1";
				case RobotPartArm.Lefty:
					return "1";
				default:
					throw new NotSupportedException($"Cannot define Arm by {value}");
			}
		}

		/// <summary>
		/// Get the full position, including orientation and arm, in a coordinate space.
		/// </summary>
		/// <param name="coordinateSpace">The Epson robot's internal coordinate space, 0 = World, 1 = Local, 2 thru 15 = Defined Local Spaces</param>
		/// <returns>SixAxisPoint</returns>
		/// <exception cref="ArgumentException"></exception>
		public SixAxisPoint GetFullPositionAsSixAxisPoint(int coordinateSpace)
		{
			if (coordinateSpace < 0)
				throw new ArgumentException("coordinate space must be 0 or above for this command, LOCAL(0), WORLD(1), or LCS(2+)");

			var client = SpelClient;
			if (client == null)
				throw new InvalidOperationException("cannot get full position while dis-connected");

			var pointResponse = client.SendSpelCommand($"WHERE({coordinateSpace})", false);
			if (SpelClient.IsSpelErrorResponse(pointResponse))
				throw new RobotException(client.GetResponseError(pointResponse));

			var match = this._fullPointPattern.Match(pointResponse);

			// Group 7 is the shoulder sign after the two triples ("-1" righty, "1" lefty); without it
			// GetArm throws.
			var arm = GetArm(match.Groups[7].Value);

			return new SixAxisPoint(
				new Point3d(double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture), double.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture), double.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture)),
				new Point3d(double.Parse(match.Groups[4].Value, CultureInfo.InvariantCulture), double.Parse(match.Groups[5].Value, CultureInfo.InvariantCulture), double.Parse(match.Groups[6].Value, CultureInfo.InvariantCulture)), arm);
		}

		/// <summary>
		/// Use the most recent position report by Status Client from the Epson robot,
		/// do not worry about performance.
		/// </summary>
		/// <seealso cref="StreamingStatusClient"/>
		public SixAxisPoint LastFullPosition
		{
			get
			{
				lock (this._spelStatusStreamingLock)
				{
					var status = this._statusClient?.Status;
					// Keeps the last streamed position, so after the status client stops the most
					// recent position is still returned.
					if (status != null)
						this._lastFullPosition = new SixAxisPoint(status.X, status.Y, status.Z, (float)status.U, (float)status.V, (float)status.W, status.Arm);

					if (this._lastFullPosition == null)
						return null;

					// A copy is returned, so callers cannot change the cached position.
					return new SixAxisPoint(this._lastFullPosition);
				}
			}
		}

		/// <summary>
		/// Register the gpio manager used for safety elements and controller resets.
		/// </summary>
		/// <param name="io">The gpio manager.</param>
		public void SetGpioManager(IGpioManager io)
		{
			this._gpioManager = io;
			if (this._gpioManager == null)
				log.Warn($"Device not configured correctly for {nameof(SetGpioManager)}, this may cause failure in {nameof(IsSafetyOn)}. ");
			else
				this._gpioManager.ToolOnArmChanged += HandleToolOnArmChanged;
		}

		/// <summary>
		/// Raise the tool presence event when the gpio manager reports the tool-on-arm input changed.
		/// </summary>
		private void HandleToolOnArmChanged(object sender, DiscreteValueChangedEventArgs e)
		{
			this.OnRobotToolPresenceChangedEvent?.Invoke(this, new RobotControllerInputDigitalEventArgs(DateTime.UtcNow, e.State, InputDigitalEnum.ToolOnArm));
		}

		/// <summary>
		/// Start the client streaming once the remote ethernet client has started its background tasks.
		/// </summary>
		private void HandleStartedBackgroundTasks(object sender, EventArgs e)
		{
			try
			{
				AssertStatusMonitorRunning();
			}
			catch (Exception ex)
			{
				log.Error($"Error encountered in {nameof(HandleStartedBackgroundTasks)}, ex: " + ex.Message, ex);
			}
		}

		/// <summary>
		/// During an automatic state in which the Robot HardwareReset is priorly known to resolve an issue at hand,
		/// and this Printer hardware is expected to handle such a condition. <br />
		/// Code will delay this decision upon resuming the Epson RC5* service again.
		/// </summary>
		public void EnableDelayControllerPowerCycle()
		{
			log.Info($"Signal to DelayControllerPowerCycle");
			this._delayRobotControllerStartup = true;
		}

		/// <summary>
		/// During user to restart the Epson RC5* service again.
		/// </summary>
		public void ResetServiceStartDateTime()
		{
			log.Info($"Signal {nameof(ResetServiceStartDateTime)} to robotServiceStartDateTime of {DateTime.Now}");
			this._robotServiceStartDateTime = DateTime.Now;
		}

		/// <summary>
		/// Allow configuration to determine the ability to automatically reset the controller upon failing to connect.
		/// </summary>
		private void HandleFailedToConnect(object sender, EventArgs e)
		{
			try
			{
				log.Error("Failed to connect to the robot controller.");
				if (this.Robot == null)
				{
					log.Error("Robot is not defined, cannot perform a remote reset.");
					return;
				}

				// A delay request moves the start time to now, so the wait for
				// PreventPowerCycleAfterServiceStartMinutes begins again from this failure.
				if (this._delayRobotControllerStartup)
				{
					this._robotServiceStartDateTime = DateTime.Now;
					this._delayRobotControllerStartup = false;
				}

				var totalMinutes = DateTime.Now.Subtract(this._robotServiceStartDateTime).TotalMinutes;
				if (totalMinutes < this.Robot.PreventPowerCycleAfterServiceStartMinutes)
				{
					log.Error($"RobotService started a short while ago {totalMinutes} minutes, waiting {this.Robot.PreventPowerCycleAfterServiceStartMinutes} minutes to allow performing a remote reset.");
					return;
				}

				log.Info($"RobotService started {this._robotServiceStartDateTime}, {totalMinutes} minutes ago, waiting {this.Robot.PreventPowerCycleAfterServiceStartMinutes} minutes to allow performing a remote reset.");

				var sinceLastReset = DateTime.Now.Subtract(this._resetFeaturesLastPerformed);
				// Gives the controller at least one full boot time after any reset before another
				// attempt.
				if (sinceLastReset.TotalSeconds < this.Robot.RobotControllerBootTimeSeconds)
				{
					log.Error($"Epson board reset interval {sinceLastReset.TotalSeconds}, seconds less than {this.Robot.RobotControllerBootTimeSeconds} Reset time on a control board, skipping this reset.");
					return;
				}

				var sinceLastHardReset = DateTime.Now.Subtract(this._hardResetControllerLastPerformed);
				// A hardware reset needs three boot times. Example: a boot time of 60 s blocks
				// another hard reset for 180 s.
				var resetTimeoutSeconds = this.Robot.RobotControllerBootTimeSeconds * 3;
				if (sinceLastHardReset.TotalSeconds < resetTimeoutSeconds)
				{
					log.Error($"Hardware reset of the Epson board interval {sinceLastHardReset.TotalSeconds} seconds less than {resetTimeoutSeconds} Hardware Reset time on a control board, skipping this reset.");
					return;
				}

				if (this._gpioManager != null)
				{
					if (!this._gpioManager.CanAutomaticallyResetRobotController())
					{
						log.Info("Cannot automatically reset the robot controller with this approach.");
						BioAssemblyBot.Core.EventLog.AddEvent("Cannot sign off with this approach for automaticallyResetRobotControllerAsync.");
					}
					else
					{
						log.Info("Starting the Epson board reset command.");
						// Blocks this event handler until the reset completes, so the reconnect
						// loop of the remote client waits as well.
						this._gpioManager.AutomaticallyResetRobotControllerAsync(GpioManager.MicrocontrollerDeviceName, (ushort)this.Robot.GetRequiredResetTime()).Wait();
					}
				}
				else
				{
					log.Info($"{nameof(_gpioManager)} has not been registered in live IRobotProvider for code to call hardware reset.");
				}

				// Both times are set even when no reset was possible, so the intervals also limit
				// how often the no-reset path is logged.
				this._resetFeaturesLastPerformed = DateTime.Now;
				this._hardResetControllerLastPerformed = DateTime.Now;
			}
			catch (Exception ex)
			{
				log.Error(nameof(HandleFailedToConnect) + " " + ex.Message, ex);
			}
		}

		/// <summary>
		/// At the time of error, provide a relationship with Game Controller.
		/// </summary>
		private void HandleOnError(object sender, EventArgs e)
		{
			// Clients are stopped before the state changes, so no command is sent to a controller
			// that is in error.
			StopStatusMonitor(false);
			try
			{
				var message = this._remoteEthernetClient.GetErrorMessage();
				log.Error($"{nameof(HandleOnError)}, ErrorMessage: " + message);
				StepDescription = message;
			}
			catch (Exception ex)
			{
				log.Error("Failed to get the error message", ex);
			}

			// starting overall RobotState is default operator awaiting manual decision
			PrintState = PrintStates.Error;
		}

		/// <summary>
		/// At the time of error being cleared, provide a relationship with Game Controller.
		/// </summary>
		private void HandleOnErrorCleared(object sender, EventArgs e)
		{
			if (IsSafetyOn || IsEmergencyStopped)
				return;

			// ready to resume again
			if (PrintState == PrintStates.Error)
			{
				// Returns to Ready only from ErrorOccurred, so a pause or cancel made during the
				// error is kept.
				PrintState = PrintStates.Ready;
			}
		}

		/// <summary>
		/// Handles the handle emergency stop deactivated event.
		/// </summary>
		private void HandleEmergencyStopDeactivated(object sender, EventArgs e)
		{
			// cannot move if the safety bar is broken still
			if (IsSafetyOn)
			{
				return;
			}

			// ready to resume again
			if (PrintState == PrintStates.Estop)
			{
				PrintState = PrintStates.Ready;
			}
		}

		/// <summary>
		/// Handles the emergency stop activated event.
		/// </summary>
		private void HandleEmergencyStopActivated(object sender, EventArgs e)
		{
			StopStatusMonitor(false);

			// starting overall RobotState is e-stopped
			PrintState = PrintStates.Estop;
			OnError?.Invoke(this, new EventArgs());
		}

		/// <summary>
		/// Handles the safety deactivated event,
		/// necessary for GUI event.
		/// </summary>
		private void HandleSafetyDeactivated(object sender, EventArgs e)
		{
			// cannot move if the emergency stop is triggered still
			if (IsEmergencyStopped)
			{
				return;
			}

			// Clears both states because the safeguard, the emergency stop and errors all lead
			// into them.
			if (PrintState == PrintStates.Error || PrintState == PrintStates.Estop)
				PrintState = PrintStates.Ready;
		}

		/// <summary>
		/// Handles the safety activated event.
		/// </summary>
		private void HandleSafetyActivated(object sender, EventArgs e)
		{
			StopStatusMonitor(false);

			// starting overall RobotState is e-stopped
			PrintState = PrintStates.Estop;
			OnError?.Invoke(this, new EventArgs());
		}

		/// <summary>
		/// Respond to Remote Ethernet Client State.
		/// </summary>
		private void HandleOnDisconnected(object sender, EventArgs e)
		{
			StopStatusMonitor(false);
			IsConnected = false;
		}

		/// <summary>
		/// Respond to Remote Ethernet Client State.
		/// </summary>
		private void HandleOnConnected(object sender, EventArgs e)
		{
			try
			{
				// Both branches set the same value; the check adds nothing to the result.
				if (IsEmergencyStopped || IsSafetyOn)
				{
					IsConnected = true;
					return;
				}

				IsConnected = true;
			}
			catch (Exception ex)
			{
				log.Error("Failed " + ex.Message, ex);
			}
		}

		/// <summary>
		/// Start monitoring the i/o.
		/// </summary>
		private void AssertStatusMonitorRunning()
		{
			log.Info($"{nameof(AssertStatusMonitorRunning)}");
			// The reconnect lock keeps a stop and a restart from running at the same time and
			// mixing old and new clients.
			lock (this._reconnectLock)
			{
				try
				{
					// ensure killed on monitor
					StopStatusMonitor(true);

					lock (this._spelStatusStreamingLock)
					{
						this._statusClient = new StreamingStatusClient(this._statusEndPoint);
					}

					lock (this._healthClientStreamingLock)
					{
						this._healthClient = new StreamingHealthClient(this._healthEndPoint);
					}

					this._spelClient = new SpelClient(this._spelEndPoint);
					this._pointsClient = new PointsClient(this._pointsEndPoint);

					log.Info($"{nameof(AssertStatusMonitorRunning)} - Clients are ready.");
				}
				catch (Exception ex)
				{
					log.Error("Failed " + ex.Message, ex);
					// Any client that fails to start leaves the others as created; a reconnect
					// through the remote client runs this method again after its background tasks
					// start.
					IsConnected = false;
					// attempt reconnect until successful
					this._remoteEthernetClient.Reconnect();
					return;
				}

				try
				{
					this.ReadyForCommands?.Invoke(this, EventArgs.Empty);
				}
				catch (Exception ex)
				{
					log.Error("ReadyForCommands encountered an error.", ex);
				}
			}
		}

		/// <summary>
		/// Stop monitoring the i/o.
		/// </summary>
		/// <param name="isExpected">Set to false when the stop is caused by an error, a safety event or a disconnection.</param>
		private void StopStatusMonitor(bool isExpected)
		{
			if (!isExpected)
			{
				log.Warn($"A {nameof(StopStatusMonitor)} call was found to NOT be expected, beware of state preservation.");
			}

			// Holds the same lock as the restart, so a stop and a start never interleave.
			lock (this._reconnectLock)
			{
				LogSoftReset();

				lock (this._spelStatusStreamingLock)
				{
					var status = this._statusClient?.Status;
					// Saves the last streamed position before the status client is dropped, so
					// LastFullPosition still has a value while disconnected.
					if (status != null)
						this._lastFullPosition = new SixAxisPoint(status.X, status.Y, status.Z, (float)status.U, (float)status.V, (float)status.W, status.Arm);

					this._statusClient?.Stop();
					this._statusClient = null;
				}

				lock (this._healthClientStreamingLock)
				{
					this._healthClient?.Stop();
					this._healthClient = null;
				}

				this._spelClient?.Stop();
				this._spelClient = null;
				this._pointsClient?.Stop();
				this._pointsClient = null;
			}

			if (!isExpected)
			{
				log.Warn($"The unexpected {nameof(StopStatusMonitor)} call has stopped all clients.");
			}
		}

		/// <summary>
		/// Check whether the platform allows the safeguarded (MOVE) motions.
		/// </summary>
		/// <returns>
		/// The value of IsWarmReady.
		/// </returns>
		private bool IsWarmReady()
		{
			// Only Series400 allows the safeguarded MOVE family; every other known series falls back
			// to MOVEX or MOVE AUTO, and an unknown series throws.
			var platform = this.Robot.PhysicalProvider.ModelSeries;
			switch (platform)
			{
				case ModelSeries.Series200:
				case ModelSeries.Series200ClickWell:
				case ModelSeries.SeriesQuaviDexLinkLayoutA:
				case ModelSeries.SeriesQuaviDexLinkLayoutB:
					return false;
				case ModelSeries.Series400:
					return true;
				case ModelSeries.Series500:
					return false;
				default:
					throw new NotImplementedException($"Cannot handle platform checking warmready for {this.Robot.PhysicalProvider.ModelSeries}");
			}
		}

		/// <inheritdoc/>
		public bool Connect()
		{
			// The connection is driven by the remote ethernet client events, not by this call.
			return true;
		}

		/// <inheritdoc/>
		public void Disconnect()
		{
		}

		/// <inheritdoc cref="IEpsonRobot.GetStatus()"/>
		public EpsonControllerStatus GetStatus() => this._remoteEthernetClient.Status;

		/// <inheritdoc cref="IEpsonRobot.DefineTool" />
		public bool DefineTool(int toolIndex, Point3d offset, PointUVW orientation)
		{
			var internalToolDefinition = new RobotToolDefinition(toolIndex, offset, orientation);
			// A matching cached definition skips the command; the cache is cleared by
			// PrepareToMove and by LogSoftReset, so the next call sends it again.
			if (this._toolDefinition != null)
			{
				var toolDef = this._toolDefinition.Value;
				if (toolDef.Equals(internalToolDefinition))
				{
					log.Debug($"No need to change tool of {internalToolDefinition} since the robot tool is already set to {this._toolDefinition.Value}, which was set on {this._toolDefinition.WhenSet}.");
					return true;
				}
			}

			var toolPoint = GetPoint(new SixAxisPoint(offset, orientation), Arm.None, Elbow.None, Wrist.None, false, false, 0);
			var command = $"TOOL({toolIndex},{toolPoint.ToPointExpression(SpelPointRenderEnum.PositionOnly)})";
			var toolResponse = SpelClient.SendSpelCommand(command, false);
			if (SpelClient.IsSpelErrorResponse(toolResponse))
				throw new RobotException(SpelClient.GetResponseError(toolResponse) + " While defining tool with command: " + command);

			this._toolDefinition = new RobotControlParameterEvent<RobotToolDefinition>(internalToolDefinition);
			return true;
		}

		/// <inheritdoc cref="IEpsonRobot.GetAutomatedBrakes"/>
		public List<int> GetAutomatedBrakes() => ((JointedArmRobot)this.Robot).AutomatedBrakes;

		/// <inheritdoc cref="IEpsonRobot.GetAutomatedBrake(Int32)"/>
		/// <remarks>
		/// Call <see cref="Motor"/>
		/// </remarks>
		public bool GetAutomatedBrake(int jointNumber)
		{
			// With the motor on, the brakes are released, so true is returned without a query.
			if (Motor)
				return true; // brakes are not engaged

			if (jointNumber < 0)
				throw new ArgumentException(nameof(jointNumber));
			if (jointNumber > this.EpsonJointedArmRobot.NumberOfJoints - 1)
				throw new ArgumentException(nameof(jointNumber));

			// Joints are 0-based here but 1-based in the BRAKE command.
			jointNumber++;
			var pathResponse = SpelClient.SendSpelCommand($"BRAKE {jointNumber}", false);
			if (SpelClient.IsSpelErrorResponse(pathResponse))
				throw new RobotException(SpelClient.GetResponseError(pathResponse));

			var set = this._brakePattern.Match(pathResponse).Groups[1].Value == "1";
			return set;
		}

		/// <inheritdoc cref="IEpsonRobot.GetDigitalInput(Int32)" />
		public bool GetDigitalInput(int inputNumber)
		{
			if (inputNumber < 0)
				throw new ArgumentException($"input number should be 0-47, {inputNumber} not invalid.");

			string response;
			var client = SpelClient;
			if (client == null)
			{
				// With no SPEL client, the input is read from the remote ethernet status instead.
				if (this._remoteEthernetClient.TryGetDigitalInput(inputNumber, out var value))
				{
					return value;
				}

				throw new Exception("failed to get digital input");
			}
			else
			{
				response = string.Empty;

				try
				{
					response = client.SendSpelCommand($"BIT SW({inputNumber})", false);
				}
				catch (Exception ex)
				{
					log.Info($"Couldn't get digital I/O of {inputNumber} due to {ex.Message},Source: {ex.Source},{ex.InnerException}");
					// The fallback after a SPEL failure reads the input over remote ethernet.
					if (this._remoteEthernetClient.TryGetDigitalInput(inputNumber, out var value))
					{
						return value;
					}

					throw new Exception("failed to get digital input");
				}

				if (SpelClient.IsSpelErrorResponse(response))
					throw new RobotException(SpelClient.GetResponseError(response));

				var on = this._digitalIoPattern.Match(response).Groups[1].Value == "1";
				return on;
			}
		}

		/// <inheritdoc cref="IEpsonRobot.GetDigitalInputs()"/>
		public DiagnosticDigitalInputsChangedEventArgs GetDigitalInputs()
		{
			var args = new DiagnosticDigitalInputsChangedEventArgs();

			// Compile list of byte
			var inputBytes = new List<int>();
			var dateTime = DateTime.Now;

			if (this.SpelClient == null)
			{
				if (this._remoteEthernetClient != null)
				{
					// Three byte registers cover inputs 0 to 23; a register that cannot be read
					// counts as all zero.
					for (int byteRegister = 0; byteRegister < 3; byteRegister++)
					{
						if (this._remoteEthernetClient.TryGetDigitalInputs(byteRegister, out var byte8))
						{
							inputBytes.Add(byte8);
						}
						else
						{
							inputBytes.Add(0);
						}
					}
				}
				else
				{
					return args;
				}
			}
			else
			{
				var command = "PRINT ";
				var byteRegisters = new List<int> { 0, 1, 2 };
				for (int i = 0; i < 3; i++)
				{
					// Builds "PRINT BIT (0):BIT (1):BIT (2)", one value for each register.
					command += $"BIT ({i})";
					if (i < 2)
					{
						command += $":";
					}
				}

				string response = this.SpelClient.SendSpelCommand(command, false);

				if (SpelClient.IsSpelErrorResponse(response))
					throw new RobotException(SpelClient.GetResponseError(response));

				MatchCollection matches = this._digitalInputsRegex.Matches(response);

				// The response must give exactly one value per register, so a partial reply is
				// rejected rather than read with missing bits.
				if (matches.Count != byteRegisters.Count)
					throw new IndexOutOfRangeException($"Failed to validate response of bits against the number of registers expected {byteRegisters.Count}, response was {matches.Count}");

				for (int i = 0; i < byteRegisters.Count; i++)
				{
					var byte8 = int.Parse(matches[i].Value.Trim(' '));
					inputBytes.Add(byte8);
				}
			}

			int byteIndex, bitShift;

			for (byteIndex = 0; byteIndex < 3; byteIndex++)
			{
				for (bitShift = 0; bitShift < 8; bitShift++)
				{
					// Splits each byte into 8 inputs. Example: byte 1 with value 5 sets inputs 8
					// and 10.
					int value = ((inputBytes[byteIndex] & (1 << bitShift)) > 0) ? 1 : 0;
					int inputNumber = (byteIndex * 8) + bitShift;
					var currentContextual = this._calibration.Channels.GetInputDigitalEnumsFromChannelNumber(inputNumber, GpioManager.RobotControllerDeviceName);
					var anyKnown = currentContextual.Any(x => x.Item2);
					var digitalInput = new DiagnosticDigitalInputsChangedEventArgs.DigitalInput(inputNumber, currentContextual.Select(x => x.Item1).ToList(), dateTime, anyKnown)
					{
						Value = value,
					};
					args.Inputs.Add(digitalInput);
				}
			}

			return args;
		}

		/// <inheritdoc cref="IEpsonRobot.GetDigitalOutput(Int32)" />
		public bool GetDigitalOutput(int outputNumber)
		{
			if (outputNumber < 0)
				throw new ArgumentException($"output number should be 0-15, {outputNumber} not invalid.");

			string response;
			var client = SpelClient;
			if (client == null)
			{
				if (this._remoteEthernetClient.TryGetDigitalOutput(outputNumber, out var value))
				{
					return value;
				}

				throw new Exception("failed to get digital output");
			}
			else
			{
				response = string.Empty;

				try
				{
					response = client.SendSpelCommand($"BIT OPORT({outputNumber})", false);
				}
				catch (Exception ex)
				{
					log.Info($"Couldn't get digital I/O of {outputNumber} due to {ex.Message},Source: {ex.Source},{ex.InnerException}");
					if (this._remoteEthernetClient.TryGetDigitalOutput(outputNumber, out var value))
					{
						return value;
					}

					throw new Exception("failed to get digital output");
				}

				if (SpelClient.IsSpelErrorResponse(response))
					throw new RobotException(SpelClient.GetResponseError(response));

				var on = this._digitalIoPattern.Match(response).Groups[1].Value == "1";
				return on;
			}
		}

		/// <inheritdoc cref="IGpioProvider.GetDigitalOutputs()"/>
		public DiagnosticDigitalOutputsChangedEventArgs GetDigitalOutputs()
		{
			var args = new DiagnosticDigitalOutputsChangedEventArgs();

			// 0 = 0-7, 1 = 8-15
			var byteRegisters = new List<int> { 0, 1 };

			// Compile list of byte
			var outputBytes = new List<int>();
			var dateTime = DateTime.Now;

			if (this.SpelClient == null)
			{
				if (this._remoteEthernetClient != null)
				{
					for (int byteRegisterIndex = 0; byteRegisterIndex < byteRegisters.Count; byteRegisterIndex++)
					{
						if (this._remoteEthernetClient.TryGetDigitalOutputs(byteRegisterIndex, out var byte8))
						{
							outputBytes.Add(byte8);
						}
						else
						{
							outputBytes.Add(0);
						}
					}
				}
				else
				{
					return args;
				}
			}
			else
			{
				var command = "PRINT ";

				for (int i = 0; i < byteRegisters.Count; i++)
				{
					var byteRegister = byteRegisters[i];
					command += $"OP({byteRegister})";
					if (i < byteRegisters.Count - 1)
					{
						command += $":";
					}
				}

				string response = this.SpelClient.SendSpelCommand(command, false);

				if (SpelClient.IsSpelErrorResponse(response))
					throw new RobotException(SpelClient.GetResponseError(response));

				MatchCollection matches = this._digitalInputsRegex.Matches(response);

				if (matches.Count != byteRegisters.Count)
					throw new IndexOutOfRangeException($"Failed to validate response of bits against the number of registers expected {byteRegisters.Count}, response was {matches.Count}");

				for (int i = 0; i < byteRegisters.Count; i++)
				{
					var byte8 = int.Parse(matches[i].Value.Trim(' '));
					outputBytes.Add(byte8);
				}
			}

			int byteIndex, bitShift;

			for (byteIndex = 0; byteIndex < byteRegisters.Count; byteIndex++)
			{
				for (bitShift = 0; bitShift < 8; bitShift++)
				{
					int value = ((outputBytes[byteIndex] & (1 << bitShift)) > 0) ? 1 : 0;
					int inputNumber = (byteIndex * 8) + bitShift;
					var currentContextual = this._calibration.Channels.GetOutputDigitalEnumsFromChannelNumber(inputNumber, GpioManager.RobotControllerDeviceName);
					var digitalInput = new DiagnosticDigitalOutputsChangedEventArgs.DigitalOutput(inputNumber, currentContextual, dateTime)
					{
						Value = value,
					};
					args.Outputs.Add(digitalInput);
				}
			}

			return args;
		}

		/// <inheritdoc cref="IEpsonRobot.GetPoint"/>
		public SixAxisPoint GetPoint(string label, int coordinateSpace = 0)
		{
			if (string.IsNullOrWhiteSpace(label))
				throw new ArgumentNullException(nameof(label));

			if (coordinateSpace < 0)
				throw new ArgumentException("coordinate space must be 0 or above for this command, LOCAL(0), WORLD(1), or LCS(2+)");

			var pointResponse = SpelClient.SendSpelCommand($@"WHERE({label},{coordinateSpace})", false);
			if (SpelClient.IsSpelErrorResponse(pointResponse))
				throw new RobotException(SpelClient.GetResponseError(pointResponse));

			var match = this._fullPointPattern.Match(pointResponse);
			var arm = GetArm(match.Groups[7].Value);

			return new SixAxisPoint(
				new Point3d(double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture), double.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture), double.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture)),
				new Point3d(double.Parse(match.Groups[4].Value, CultureInfo.InvariantCulture), double.Parse(match.Groups[5].Value, CultureInfo.InvariantCulture), double.Parse(match.Groups[6].Value, CultureInfo.InvariantCulture)), arm);
		}

		/// <inheritdoc cref="IEpsonRobot.GetSafety"/>
		public SixAxisPoint GetSafety(int coordinateSpace = 0)
		{
			// The safety point is read once for each space and cached for the lifetime of this
			// instance, so a changed safety point on the controller is not picked up.
			if (coordinateSpace == 0) // world
			{
				if (this._safety == null)
				{
					this._safety = GetPoint("safety", 0);
				}

				return this._safety;
			}

			if (coordinateSpace == 1) // local
			{
				if (this._safetyLocal == null)
				{
					this._safetyLocal = GetPoint("safety", 1);
				}

				return this._safetyLocal;
			}

			throw new NotSupportedException($"{coordinateSpace} is not supported in {nameof(GetSafety)} at this time");
		}

		/// <inheritdoc cref="IEpsonRobot.SetRotateJoint(Int32, Double)"/>
		public bool SetRotateJoint(int jointNumber, double deg)
		{
			// Joints are 1-based here; changes smaller than 0.001 degrees are treated as nothing
			// to do.
			if (jointNumber <= 0 || jointNumber > this.EpsonJointedArmRobot.NumberOfJoints)
				throw new NotSupportedException($"Joint {jointNumber} is not defined in this robot model of {this.EpsonJointedArmRobot.NumberOfJoints} joints.");

			if (Math.Abs(deg) < 0.001)
				return true;

			var command = "JRANGE " + jointNumber.ToString() + "," + deg.ToString();
			var response = SpelClient.SendSpelCommand(command, false);

			return !SpelClient.IsSpelErrorResponse(response);
		}

		/// <summary>
		/// Build and send a MOVEX command to a point with relative rotation offsets.
		/// </summary>
		private void CreateMoveJCommand(SixAxisPoint pt, int coordinateSpace, double? rx, double? ry, double? rz, double? trackLen, bool hasCommandEndTracking, bool isHighFrictionFlag, ContinuousPathMode cpFlag, RobotPartArm arm)
		{
			var absPoint = GetPoint(pt, hasCommandEndTracking, isHighFrictionFlag, coordinateSpace, ToArm(arm));
			var relPoint = GetRelativeOffset(0, 0, 0, 0, 0, 0, rx.GetValueOrDefault(), ry.GetValueOrDefault(), rz.GetValueOrDefault(), trackLen.GetValueOrDefault());

			var command = $"MOVEX {absPoint.ToPointExpression(SpelPointRenderEnum.All)}:{relPoint.ToRelativeOffsetExpression(SpelOffsetRenderEnum.RotationOnly, false)}";
			if (cpFlag == ContinuousPathMode.On && this.Robot.GetDefaultAllowedContinuousPathSetting())
			{
				command += ",FINE 0,0";
			}

			var moveResponse = SpelClient.SendSpelCommand(command, false);

			if (!SpelClient.IsSpelErrorResponse(moveResponse))
				return;

			throw new RobotException(SpelClient.GetResponseError(moveResponse) + $"While moving to point of {pt.XYZ.X}, {pt.XYZ.Y}, {pt.XYZ.Z} : {pt.UVW.U}, {pt.UVW.V}, {pt.UVW.W} in coordinate space {coordinateSpace}\n" +
										$" RelativeRX: {rx}, RY: {ry}, RZ: {rz}, COMPLIANT: {hasCommandEndTracking}, HIGH FRICTION: {isHighFrictionFlag}, TLU: {trackLen}");
		}

		/// <summary>
		/// Build and send a MOVEX command, keeping the current Z when the point differs from the last attempted point only in rotation.
		/// </summary>
		private void CreateMoveJCommand(SixAxisPoint pt, SixAxisPoint lastPtAttempted, int coordinateSpace, double? rx, double? ry, double? rz, double? trackLen, bool hasCommandEndTracking, bool isHighFrictionFlag, ContinuousPathMode cpFlag, RobotPartArm arm)
		{
			// Only a point with the same XYZ as the last attempt keeps its height with Z=HERE, so
			// a rotation-only move does not move vertically.
			if (pt.XYZ.X != lastPtAttempted.XYZ.X || pt.XYZ.Y != lastPtAttempted.XYZ.Y || pt.XYZ.Z != lastPtAttempted.XYZ.Z)
			{
				CreateMoveJCommand(pt, coordinateSpace, rx, ry, rz, trackLen, hasCommandEndTracking, isHighFrictionFlag, cpFlag, arm);
				return;
			}

			var absPoint = GetPoint(pt, hasCommandEndTracking, isHighFrictionFlag, coordinateSpace, ToArm(arm));
			var relPoint = GetRelativeOffset(0, 0, 0, 0, 0, 0, rx.GetValueOrDefault(), ry.GetValueOrDefault(), rz.GetValueOrDefault(), trackLen.GetValueOrDefault());

			var command = $"MOVEX {absPoint.ToPointExpression(SpelPointRenderEnum.All)}:{relPoint.ToRelativeOffsetExpression(SpelOffsetRenderEnum.RotationOnly, false)}";
			if (cpFlag == ContinuousPathMode.On && this.Robot.GetDefaultAllowedContinuousPathSetting())
			{
				command += ",FINE 0,0";
			}

			if (!command.Contains(",,,Z=HERE"))
			{
				command += ",,,Z=HERE";
			}

			var moveResponse = SpelClient.SendSpelCommand(command, false);

			if (!SpelClient.IsSpelErrorResponse(moveResponse))
				return;

			throw new RobotException(SpelClient.GetResponseError(moveResponse) + $"While moving to point of {pt.XYZ.X}, {pt.XYZ.Y}, {pt.XYZ.Z} : {pt.UVW.U}, {pt.UVW.V}, {pt.UVW.W} in coordinate space {coordinateSpace}\n" +
										$" RelativeRX: {rx}, RY: {ry}, RZ: {rz}, COMPLIANT: {hasCommandEndTracking}, HIGH FRICTION: {isHighFrictionFlag}, TLU: {trackLen}" +
										$", lastPositionAttempted: {lastPtAttempted.XYZ.X}, {lastPtAttempted.XYZ.Y}, {lastPtAttempted.XYZ.Z}");
		}

		/// <summary>
		/// Build and send a MOVE command to a point with relative rotation offsets.
		/// </summary>
		private void CreateMoveTCommand(SixAxisPoint pt, int coordinateSpace, double? rx, double? ry, double? rz, double? trackLen, bool hasCommandEndTracking, bool isHighFrictionFlag, ContinuousPathMode cpFlag, RobotPartArm arm)
		{
			var absPoint = GetPoint(pt, hasCommandEndTracking, isHighFrictionFlag, coordinateSpace, ToArm(arm));
			var relPoint = GetRelativeOffset(0, 0, 0, 0, 0, 0, rx.GetValueOrDefault(), ry.GetValueOrDefault(), rz.GetValueOrDefault(), trackLen.GetValueOrDefault());

			var command = $"MOVE {absPoint.ToPointExpression(SpelPointRenderEnum.All)}:{relPoint.ToRelativeOffsetExpression(SpelOffsetRenderEnum.RotationOnly, false)}";
			if (cpFlag == ContinuousPathMode.On && this.Robot.GetDefaultAllowedContinuousPathSetting())
			{
				command += ",FINE 0,0";
			}

			var moveResponse = SpelClient.SendSpelCommand(command, false);

			if (!SpelClient.IsSpelErrorResponse(moveResponse))
				return;

			var message = SpelClient.GetResponseError(moveResponse) + $"While moving to point of {pt.XYZ.X},{pt.XYZ.Y}, {pt.XYZ.Z} : {pt.UVW.U}, {pt.UVW.V}, {pt.UVW.W} in coordinate space {coordinateSpace}" +
										$", RelativeRX: {rx}, RY: {ry}, COMPLIANT: {hasCommandEndTracking}, HIGH FRICTION: {isHighFrictionFlag}, TLU: {trackLen}";

			// The error text has already been extracted, yet it is passed through GetResponseError
			// once more.
			throw new RobotException(SpelClient.GetResponseError(message));
		}

		/// <summary>
		/// Get the position of the safety point.
		/// </summary>
		public SixAxisPoint GetSafetyPosition(int coordinateSpace = 0)
		{
			return GetLabelPosition("safety", coordinateSpace);
		}

		/// <summary>
		/// Get the position of a labeled point in a coordinate space.
		/// </summary>
		public SixAxisPoint GetLabelPosition(string label, int coordinateSpace = 0)
		{
			return GetPoint(label, coordinateSpace, (int?)null).ToSixAxisPoint();
		}

		/// <summary>
		/// Pulse the soft reset output of the tip detector, only used with the camera service.
		/// </summary>
		public void SoftResetTipDetector()
		{
			if (!this._calibration.ToolSensor.UseCameraService)
			{
				log.Info("Tip detector soft reset skipped, the camera service is not used.");
				return;
			}

			var output = this._calibration.Channels.OutputDigital(OutputDigitalEnum.TipDetectorSoftReset, true);
			if (!output.HasValue)
			{
				log.Info("Tip detector soft reset output is not configured.");
				return;
			}

			log.Info("Starting tip detector soft reset.");
			SetDigitalOutput(output.Value, true);
			// The pulse lasts 100 ms for a soft reset and 1 s for a hard reset.
			Thread.Sleep(100);
			SetDigitalOutput(output.Value, false);
			log.Info("Finished tip detector soft reset.");
		}

		/// <summary>
		/// Whether a hard reset output of the tip detector is configured.
		/// </summary>
		public bool HasHardResetTipDetector()
		{
			// Either a tip detector hard reset output or a camera service hard reset output counts
			// as available.
			if (!this._calibration.Channels.OutputDigital(OutputDigitalEnum.TipDetectorHardReset, true).HasValue)
				return this._calibration.Channels.OutputDigital(OutputDigitalEnum.CameraServiceHardReset, true).HasValue;

			return true;
		}

		/// <summary>
		/// Pulse the hard reset output of the tip detector.
		/// </summary>
		public void HardResetTipDetector()
		{
			int? output;
			if (!this._calibration.ToolSensor.UseCameraService)
			{
				output = this._calibration.Channels.OutputDigital(OutputDigitalEnum.TipDetectorHardReset, true);
				if (!output.HasValue)
				{
					log.Info("Tip detector hard reset output is not configured.");
					return;
				}
			}
			else
			{
				output = this._calibration.Channels.OutputDigital(OutputDigitalEnum.CameraServiceHardReset, true);
				if (!output.HasValue)
				{
					log.Info("Camera service hard reset output is not configured.");
					return;
				}
			}

			log.Info("Starting tip detector hard reset.");
			SetDigitalOutput(output.Value, true);
			Thread.Sleep(1000);
			SetDigitalOutput(output.Value, false);
			log.Info("Finished tip detector hard reset.");
		}

		/// <summary>
		/// Power cycle the robot controller and the other configured hardware.
		/// </summary>
		/// <param name="isAutomatic">Set when the robot controller could not be reset automatically.</param>
		public void HardResetControllerAndOtherHardware(out bool? isAutomatic)
		{
			isAutomatic = null;
			log.Error($"Hard reset of the robot controller and other hardware requested from {new StackTrace()}");
			// Does nothing within one boot time of the last reset, so repeated requests do not
			// stack power cycles.
			if (DateTime.Now.Subtract(this._resetFeaturesLastPerformed).TotalSeconds < this.Robot.RobotControllerBootTimeSeconds)
				return;

			try
			{
				if (HasHardResetTipDetector())
				{
					BioAssemblyBot.Core.EventLog.AddEvent(new BabEvent("Resetting the tip detector.", BabEvent.SeverityLevel.Normal, null));
					HardResetTipDetector();
				}
			}
			catch (Exception ex)
			{
				log.Error("Failed to reset the tip detector, " + ex.Message, ex);
			}

			// The relays are pulsed one after the other, each for 1 s, and any relay that is not
			// configured is skipped.
			PulseHardwareReset(OutputDigitalEnum.PowerCycleRelay1);
			PulseHardwareReset(OutputDigitalEnum.PowerCycleRelay2);
			PulseHardwareReset(OutputDigitalEnum.PowerCycleRelay3);
			PulseHardwareReset(OutputDigitalEnum.PowerCycleRelay4);
			PulseHardwareReset(OutputDigitalEnum.PowerCycleRelay5);

			log.Info($"Waiting {25000d} ms for the hardware to restart.");
			// Fixed wait of 25 s for the power-cycled hardware before the controller reset is
			// tried.
			Thread.Sleep(TimeSpan.FromMilliseconds(25000d));

			try
			{
				if (this._gpioManager != null)
				{
					if (!this._gpioManager.CanAutomaticallyResetRobotController())
					{
						log.Info("Cannot automatically reset the robot controller with this approach.");
						// Only SeriesQuaviDexLinkLayoutA reports a manual power cycle, as isAutomatic false; any
						// other series that cannot reset reports true.
						if (this._calibration.Default.ModelSeries == ModelSeries.SeriesQuaviDexLinkLayoutA)
						{
							isAutomatic = false;
							BioAssemblyBot.Core.EventLog.AddEvent(new BabEvent("Please power cycle the robot controller manually.", BabEvent.SeverityLevel.Anomaly, null));
						}
						else
						{
							isAutomatic = true;
							BioAssemblyBot.Core.EventLog.AddEvent(new BabEvent("Cannot sign off with this approach for automaticallyResetRobotControllerAsync.", BabEvent.SeverityLevel.Anomaly, null));
						}
					}
					else
					{
						BioAssemblyBot.Core.EventLog.AddEvent(new BabEvent("Resetting the robot controller.", BabEvent.SeverityLevel.Normal, null));
						log.Info("Starting the robot controller reset command.");
						this._gpioManager.AutomaticallyResetRobotControllerAsync(GpioManager.MicrocontrollerDeviceName, (ushort)this.Robot.GetRequiredResetTime()).Wait();
					}
				}
				else
				{
					log.Info($"{nameof(_gpioManager)} has not been registered in live IRobotProvider for code to call hardware reset.");
				}
			}
			catch (Exception ex)
			{
				log.Error("Failed to reset the robot controller, " + ex.Message, ex);
			}

			this._resetFeaturesLastPerformed = DateTime.Now;
		}

		/// <summary>
		/// Pulse a configured hardware reset output for one second.
		/// </summary>
		private void PulseHardwareReset(OutputDigitalEnum output)
		{
			try
			{
				var channel = this._calibration.Channels.OutputDigital(output, true);
				if (!channel.HasValue)
					return;

				BioAssemblyBot.Core.EventLog.AddEvent(new BabEvent($"Resetting hardware on {output}.", BabEvent.SeverityLevel.Normal, null));
				log.Info($"Starting reset of {output}.");
				SetDigitalOutput(channel.Value, true);
				Thread.Sleep(1000);
				SetDigitalOutput(channel.Value, false);
				log.Info($"Finished reset of {output}.");
			}
			catch (Exception ex)
			{
				log.Error($"Failed to reset {output}, " + ex.Message, ex);
			}
		}

		/// <summary>
		/// Build a linear move command to a point with orientation, optionally stopping on a digital input.
		/// </summary>
		private string CreateLinearMoveCommand(double x, double y, double z, double u, double v, double w, int coordinateSpace, bool till, int bit, bool state, RobotPartArm arm)
		{
			var offset = GetRelativeOffset(x, y, z, u, v, w, 0, 0, 0, 0);
			// The coordinate space appears twice in the format string, at {0}.
			var command = string.Format("LMOVE {0},{1},{0}", coordinateSpace, offset.ToAbsoluteOffsetExpression(SpelOffsetRenderEnum.All, true));
			if (till)
			{
				command = command + " TILL SW(" + bit.ToString() + ")=" + (state ? "On" : "Off");
			}

			return command;
		}

		/// <summary>
		/// Build a linear move command to a position, optionally stopping on a digital input.
		/// </summary>
		private string CreateLinearMoveCommand(double x, double y, double z, int coordinateSpace, bool till, int bit, bool state, RobotPartArm arm)
		{
			var armSign = GetArm(arm);
			var offset = GetRelativeOffset(x, y, z, 0, 0, 0, 0, 0, 0, 0);
			// The arm sign and the coordinate space follow the position, in the order of this
			// LMOVE form.
			var command = string.Format("LMOVE {0},{1},{2},{3}", coordinateSpace, offset.ToAbsoluteOffsetExpression(SpelOffsetRenderEnum.PositionOnly, true), armSign, coordinateSpace);
			if (till)
			{
				command = command + " TILL SW(" + bit.ToString() + ")=" + (state ? "On" : "Off");
			}

			return command;
		}

		/// <summary>
		/// Linear move to a position in a coordinate space.
		/// </summary>
		public bool LinearMoveInLocal(double x, double y, double z, int coordinateSpace, RobotPartArm arm = RobotPartArm.Righty)
		{
			var command = CreateLinearMoveCommand(x, y, z, coordinateSpace, false, 0, false, arm);
			var response = SpelClient.SendSpelCommand(command, false);
			if (!SpelClient.IsSpelErrorResponse(response))
				return true;

			throw new RobotException(SpelClient.GetResponseError(response) + $"While moving linear to {x}, {y}, {z} in coordinate space {coordinateSpace}");
		}

		/// <summary>
		/// Linear move to a position and orientation in a coordinate space.
		/// </summary>
		public bool LinearMoveInLocal(double x, double y, double z, double u, double v, double w, int coordinateSpace, RobotPartArm arm = RobotPartArm.Righty)
		{
			var command = CreateLinearMoveCommand(x, y, z, u, v, w, coordinateSpace, false, 0, false, arm);
			var response = SpelClient.SendSpelCommand(command, false);
			if (!SpelClient.IsSpelErrorResponse(response))
				return true;

			throw new RobotException(SpelClient.GetResponseError(response) + $"While moving linear to {x}, {y}, {z} : {u}, {v}, {w} in coordinate space {coordinateSpace}");
		}

		/// <summary>
		/// Linear move to a position in a coordinate space.
		/// </summary>
		public bool LinearMoveInLocal(Point3d pt, int coordinateSpace, RobotPartArm arm = RobotPartArm.Righty)
		{
			return LinearMoveInLocal(pt.X, pt.Y, pt.Z, coordinateSpace, arm);
		}

		/// <summary>
		/// Linear move to a position and orientation in a coordinate space.
		/// </summary>
		public bool LinearMoveInLocal(SixAxisPoint pt, int coordinateSpace, RobotPartArm arm = RobotPartArm.Righty)
		{
			return LinearMoveInLocal(pt.XYZ.X, pt.XYZ.Y, pt.XYZ.Z, pt.UVW.U, pt.UVW.V, pt.UVW.W, coordinateSpace, arm);
		}

		/// <summary>
		/// Linear move that stops as soon as the digital input reaches the state.
		/// </summary>
		private void LinearMoveInLocalTill(SixAxisPoint pt, int coordinateSpace, int bit, bool state)
		{
			var command = CreateLinearMoveCommand(pt.XYZ.X, pt.XYZ.Y, pt.XYZ.Z, pt.UVW.U, pt.UVW.V, pt.UVW.W, coordinateSpace, true, bit, state, RobotPartArm.Righty);
			var response = SpelClient.SendSpelCommand(command, false);
			if (!SpelClient.IsSpelErrorResponse(response))
				return;

			throw new RobotException(SpelClient.GetResponseError(response) + $"While moving linear until input to {pt.XYZ.X}, {pt.XYZ.Y}, {pt.XYZ.Z} : {pt.UVW.U}, {pt.UVW.V}, {pt.UVW.W} in coordinate space {coordinateSpace}");
		}

		/// <summary>
		/// Linear move until the digital input reaches the state or the position is reached.
		/// </summary>
		public bool LinearMoveInLocalUntil(double x, double y, double z, int coordinateSpace, int bit, bool state, double u, double v, double w)
		{
			// Returns at once when the input is already in the wanted state or the robot is
			// already at the target, so a move with TILL is never started without need.
			if (GetDigitalInput(bit) == state)
				return true;

			if (Position.NearEqual(x, y, z))
				return true;

			LinearMoveInLocalTill(new SixAxisPoint(new Point3d(x, y, z), new PointUVW(u, v, w)), coordinateSpace, bit, state);
			return true;
		}

		/// <summary>
		/// Linear move by a relative offset in a coordinate space.
		/// </summary>
		public bool LinearRelativeMoveInLocal(int coordinateSpace, double x = 0d, double y = 0d, double z = 0d, double u = 0d, double v = 0d, double w = 0d, double rx = 0d, double ry = 0d, double rz = 0d)
		{
			var offset = GetRelativeOffset(x, y, z, u, v, w, rx, ry, rz, 0);
			var command = $"LMODIFY {coordinateSpace}, {offset.ToRelativeOffsetExpression(SpelOffsetRenderEnum.All, true)}";
			var response = SpelClient.SendSpelCommand(command, false);
			if (!SpelClient.IsSpelErrorResponse(response))
				return true;

			throw new RobotException(SpelClient.GetResponseError(response) + $"While moving relative by {x}, {y}, {z} : {u}, {v}, {w} : {rx}, {ry}, {rz} in coordinate space {coordinateSpace}");
		}

		/// <summary>
		/// Build a relative move command.
		/// </summary>
		private string CreateRelativeMoveCommand(double x, double y, double z, double u, double v, double w, int coordinateSpace)
		{
			var offset = GetRelativeOffset(x, y, z, u, v, w, 0, 0, 0, 0);
			return $"LMODIFY {coordinateSpace}, {offset.ToRelativeOffsetExpression(SpelOffsetRenderEnum.All, true)}";
		}

		/// <summary>
		/// Build a safeguarded relative move command.
		/// </summary>
		private string CreateRelativeGoCommand(double x, double y, double z, double u, double v, double w, int coordinateSpace)
		{
			var offset = GetRelativeOffset(x, y, z, u, v, w, 0, 0, 0, 0);
			return $"GMODIFY {coordinateSpace}, {offset.ToRelativeOffsetExpression(SpelOffsetRenderEnum.All, true)}";
		}

		/// <summary>
		/// Move by a distance in a direction in the local coordinate space.
		/// </summary>
		public bool MoveRelative(Direction direction, double mm)
		{
			switch (direction)
			{
				case Direction.Left:
					// Relative moves run in coordinate space 1; Up and Down use the absolute
					// value, so the sign of mm does not change the direction of Z.
					MoveRelativeOffset(new SixAxisPoint(new Point3d(-1d * mm, 0d, 0d), new PointUVW(0f, 0f, 0f)), 1);
					break;
				case Direction.Right:
					MoveRelativeOffset(new SixAxisPoint(new Point3d(mm, 0d, 0d), new PointUVW(0f, 0f, 0f)), 1);
					break;
				case Direction.Back:
					MoveRelativeOffset(new SixAxisPoint(new Point3d(0d, -1d * mm, 0d), new PointUVW(0f, 0f, 0f)), 1);
					break;
				case Direction.Front:
					MoveRelativeOffset(new SixAxisPoint(new Point3d(0d, mm, 0d), new PointUVW(0f, 0f, 0f)), 1);
					break;
				case Direction.Up:
					MoveRelativeOffset(new SixAxisPoint(new Point3d(0d, 0d, Math.Abs(mm)), new PointUVW(0f, 0f, 0f)), 1);
					break;
				case Direction.Down:
					MoveRelativeOffset(new SixAxisPoint(new Point3d(0d, 0d, -1d * Math.Abs(mm)), new PointUVW(0f, 0f, 0f)), 1);
					break;
			}

			return true;
		}

		/// <summary>
		/// Safeguarded move by a distance in a direction in the local coordinate space.
		/// </summary>
		public bool GoRelative(Direction direction, double mm, bool? pathToPointIsSafe = false)
		{
			// On a platform that is not warm ready, the safeguarded GMODIFY is used only when the
			// caller states that the path is safe.
			if (!this.IsWarmReady() && pathToPointIsSafe != true)
			{
				log.Info($"Using non-safeguard call of MoveRelative because pathToPointIsSafe not true.");
				return MoveRelative(direction, mm);
			}

			switch (direction)
			{
				case Direction.Left:
					GoRelativeOffset(new SixAxisPoint(new Point3d(-1d * mm, 0d, 0d), new PointUVW(0f, 0f, 0f)), 1);
					break;
				case Direction.Right:
					GoRelativeOffset(new SixAxisPoint(new Point3d(mm, 0d, 0d), new PointUVW(0f, 0f, 0f)), 1);
					break;
				case Direction.Back:
					GoRelativeOffset(new SixAxisPoint(new Point3d(0d, -1d * mm, 0d), new PointUVW(0f, 0f, 0f)), 1);
					break;
				case Direction.Front:
					GoRelativeOffset(new SixAxisPoint(new Point3d(0d, mm, 0d), new PointUVW(0f, 0f, 0f)), 1);
					break;
				case Direction.Up:
					GoRelativeOffset(new SixAxisPoint(new Point3d(0d, 0d, Math.Abs(mm)), new PointUVW(0f, 0f, 0f)), 1);
					break;
				case Direction.Down:
					GoRelativeOffset(new SixAxisPoint(new Point3d(0d, 0d, -1d * Math.Abs(mm)), new PointUVW(0f, 0f, 0f)), 1);
					break;
			}

			return true;
		}

		/// <summary>
		/// Move through three points in world space, as one command when the robot is warm ready.
		/// </summary>
		private bool MoveThroughPoints(SixAxisPoint first, SixAxisPoint second, SixAxisPoint third, bool continuousPath)
		{
			try
			{
				var firstPoint = GetPoint(first, false, false, 0, Arm.Righty);
				var secondPoint = GetPoint(second, false, false, 0, Arm.Righty);
				var thirdPoint = GetPoint(third, false, false, 0, Arm.Righty);

				if (!this.IsWarmReady())
				{
					// Without JUMP3, repeated points are moved to only once. When the first or
					// last two points are the same reference, the second move keeps its height if
					// its XYZ equals the first.
					if (ReferenceEquals(first, second) && ReferenceEquals(second, third))
					{
						CreateMoveJCommand(third, 0, null, null, null, null, false, false, ContinuousPathMode.Off, RobotPartArm.Righty);
						return true;
					}

					if (ReferenceEquals(first, second) || ReferenceEquals(second, third))
					{
						CreateMoveJCommand(first, 0, null, null, null, null, false, false, ContinuousPathMode.Off, RobotPartArm.Righty);
						CreateMoveJCommand(third, first, 0, null, null, null, null, false, false, ContinuousPathMode.Off, RobotPartArm.Righty);
						return true;
					}

					CreateMoveJCommand(first, 0, null, null, null, null, false, false, ContinuousPathMode.Off, RobotPartArm.Righty);
					CreateMoveJCommand(second, 0, null, null, null, null, false, false, ContinuousPathMode.Off, RobotPartArm.Righty);
					CreateMoveJCommand(third, 0, null, null, null, null, false, false, ContinuousPathMode.Off, RobotPartArm.Righty);
					return true;
				}

				// JUMP3 takes the three points as one motion; only positions are rendered.
				var command = "JUMP3 " + firstPoint.ToPointExpression(SpelPointRenderEnum.PositionOnly) + ":" + secondPoint.ToPointExpression(SpelPointRenderEnum.PositionOnly) + ":" + thirdPoint.ToPointExpression(SpelPointRenderEnum.PositionOnly);
				if (continuousPath && this.Robot.GetDefaultAllowedContinuousPathSetting())
				{
					command += ",FINE 0,0";
				}

				return !SpelClient.IsSpelErrorResponse(SpelClient.SendSpelCommand(command, false));
			}
			catch (Exception ex)
			{
				if (!this.IsWarmReady())
					log.Error($"Failed to move through points with MOVEX, {ex.Message}, {ex.StackTrace}, {ex.InnerException}, {ex.Source}, points: {first}, {second}, {third}");
				else
					log.Error($"Failed to move through points with JUMP3, {ex.Message}, {ex.StackTrace}, {ex.InnerException}, {ex.Source}, points: {first}, {second}, {third}");

				return false;
			}
		}

		/// <summary>
		/// Move to the safety point (the home move); once it succeeds the robot counts as homed until the connection changes.
		/// </summary>
		public bool MoveToSafety(bool pointToPointAllowed = true, bool zMovementAlwaysFirst = true, bool shouldPowerDown = false,
			bool ignoreTool = false, bool safeHeight = false, bool isRelative = false)
		{
			var moved = MoveToSafetyPoint(pointToPointAllowed, zMovementAlwaysFirst, ignoreTool);
			if (moved)
				this._isHomed = true;
			return moved;
		}

		/// <summary>
		/// Move to the safety point, raising tall tools first on platforms that need it (unless the tool is ignored).
		/// </summary>
		private bool MoveToSafetyPoint(bool pointToPointAllowed, bool zMovementAlwaysFirst, bool ignoreTool)
		{
			// Nothing is done when the robot is already at the local safety point within 0.01 in
			// each axis.
			if (IsNear(GetSafety(1)))
				return true;

			var tool = ignoreTool ? null : this.Robot.CurrentTool(false);
			if (this.Robot.PhysicalProvider.ModelSeries == ModelSeries.Series400 && tool != null)
			{
				if (tool.ToolType == ToolType.ThermoplasticExtruder || tool.ToolType == ToolType.PneumaticDispenser)
				{
					try
					{
						var positions = GetFullPosition(1);
						if (positions == null || positions.Length != 2)
						{
							log.Error("Failed to get the current position before moving to safety.");
							return false;
						}

						var xyz = positions[0];
						var uvw = positions[1];
						var safety = GetSafetyPosition(1);
						var current = new SixAxisPoint(new Point3d(xyz.X, xyz.Y, xyz.Z), new PointUVW(uvw.X, uvw.Y, uvw.Z));
						// On Series400 with an extruder or dispenser, a tool more than 45 mm below
						// safety is first raised by 45 mm above the safety XY, then oriented,
						// before the move to safety.
						if (current.XYZ.Z <= safety.XYZ.Z - 45d)
						{
							if (!Motor)
								Motor = true;

							double raisedZ = current.XYZ.Z + 45d;
							if (!MoveToPoint(new SixAxisPoint(safety.XYZ.X, safety.XYZ.Y, raisedZ, current.UVW.U, current.UVW.V, current.UVW.W), 1, RobotPartArm.Righty))
							{
								log.Error("Failed to raise the tool before moving to safety, " + $"X: {safety.XYZ.X}, Y: {safety.XYZ.Y}, Z: {raisedZ}" + $", U: {current.UVW.U}, V: {current.UVW.V}, W: {current.UVW.W}");
								return false;
							}

							if (!SetAbsoluteOrientation(safety.UVW.U, safety.UVW.V, safety.UVW.W, 1))
							{
								log.Error("Failed to orient the tool before moving to safety" + $", U: {safety.UVW.U}, V: {safety.UVW.V}, W: {safety.UVW.W}");
								return false;
							}
						}
					}
					catch (Exception ex)
					{
						log.Error("Failed to raise the tool before moving to safety.", ex);
						return false;
					}
				}
			}

			return MoveToSafetyDirect(pointToPointAllowed, zMovementAlwaysFirst);
		}

		/// <summary>
		/// Move to the safety point through an intermediate point, falling back to a point to point move.
		/// </summary>
		private bool MoveToSafetyDirect(bool pointToPointAllowed, bool zMovementAlwaysFirst)
		{
			bool success = false;
			try
			{
				Motor = true;
				var positions = GetFullPosition(0);
				if (positions != null && positions.Length == 2)
				{
					var xyz = positions[0];
					var uvw = positions[1];
					var safety = GetSafetyPosition(0);
					var intermediate = new SixAxisPoint(new Point3d(xyz.X, xyz.Y, xyz.Z), new PointUVW(uvw.X, uvw.Y, uvw.Z));
					// The intermediate point goes to safety height first when below it, or when Z
					// is required first; otherwise it goes to the safety XY at the current height.
					if (intermediate.XYZ.Z <= safety.XYZ.Z || zMovementAlwaysFirst)
					{
						intermediate.XYZ.Z = safety.XYZ.Z;
					}
					else
					{
						intermediate.XYZ.X = safety.XYZ.X;
						intermediate.XYZ.Y = safety.XYZ.Y;
					}

					var angleDistance = uvw.AngleDistance(safety.UVW.ToPoint3d());
					// Within the repeatability range in both position and each angle, the robot
					// already counts as at safety.
					if (xyz.Distance(safety.XYZ) < this.Robot.SafetyRepeatabilityRange
							&& Math.Abs(angleDistance.X) < this.Robot.SafetyRepeatabilityRange
							&& Math.Abs(angleDistance.Y) < this.Robot.SafetyRepeatabilityRange
							&& Math.Abs(angleDistance.Z) < this.Robot.SafetyRepeatabilityRange)
					{
						success = true;
					}
					else
					{
						success = MoveThroughPoints(intermediate, safety, safety, false);
					}
				}
			}
			catch (Exception ex)
			{
				log.Error("Failed to move to safety through the intermediate point.", ex);
				success = false;
			}

			if (success || !pointToPointAllowed)
				return success;

			// Series500 never falls back to a point to point move.
			if (this.Robot.PhysicalProvider.ModelSeries == ModelSeries.Series500)
			{
				log.Error("Point to point move to safety is not allowed on this platform.");
				return false;
			}

			try
			{
				if (!Motor)
					Motor = true;

				return GoAuto("safety");
			}
			catch (Exception ex)
			{
				log.Error("Failed to move to safety point to point.", ex);
				return false;
			}
		}

		/// <summary>
		/// Move by a relative offset.
		/// </summary>
		private void MoveRelativeOffset(SixAxisPoint offset, int coordinateSpace)
		{
			var command = CreateRelativeMoveCommand(offset.XYZ.X, offset.XYZ.Y, offset.XYZ.Z, offset.UVW.U, offset.UVW.V, offset.UVW.W, coordinateSpace);
			var response = SpelClient.SendSpelCommand(command, false);
			if (!SpelClient.IsSpelErrorResponse(response))
				return;

			throw new RobotException(SpelClient.GetResponseError(response) + $"While moving relative by {offset.XYZ.X}, {offset.XYZ.Y}, {offset.XYZ.Z} : {offset.UVW.U}, {offset.UVW.V}, {offset.UVW.W} in coordinate space {coordinateSpace}");
		}

		/// <summary>
		/// Safeguarded move by a relative offset.
		/// </summary>
		private void GoRelativeOffset(SixAxisPoint offset, int coordinateSpace)
		{
			var command = CreateRelativeGoCommand(offset.XYZ.X, offset.XYZ.Y, offset.XYZ.Z, offset.UVW.U, offset.UVW.V, offset.UVW.W, coordinateSpace);
			var response = SpelClient.SendSpelCommand(command, false);
			if (!SpelClient.IsSpelErrorResponse(response))
				return;

			throw new RobotException(SpelClient.GetResponseError(response) + $"While going relative by {offset.XYZ.X}, {offset.XYZ.Y}, {offset.XYZ.Z} : {offset.UVW.U}, {offset.UVW.V}, {offset.UVW.W} in coordinate space {coordinateSpace}");
		}

		/// <summary>
		/// Move to a labeled point.
		/// </summary>
		public bool MoveToPoint(string label)
		{
			// The label is sent as it is; the "!0!" form is used for every MOVEX to a label.
			var command = "MOVEX " + label + "!0!";
			var response = SpelClient.SendSpelCommand(command, false);
			if (!SpelClient.IsSpelErrorResponse(response))
				return true;

			throw new RobotException(SpelClient.GetResponseError(response) + "While performing a MOVEX to point: " + label);
		}

		/// <summary>
		/// Move to a point.
		/// </summary>
		public bool MoveToPoint(SixAxisPoint point, int coordinateSpace = 0, RobotPartArm arm = RobotPartArm.Righty)
		{
			var robotArm = ToArm(arm);
			var spelPoint = GetPoint(point, false, false, coordinateSpace, robotArm);
			var command = "MOVEX " + spelPoint.ToPointExpression(SpelPointRenderEnum.All);
			var response = SpelClient.SendSpelCommand(command, false);
			if (!SpelClient.IsSpelErrorResponse(response))
				return true;

			throw new RobotException(SpelClient.GetResponseError(response) + " While performing: " + command + ".");
		}

		/// <summary>
		/// Convert the arm of a point to the SPEL arm.
		/// </summary>
		private Arm ToArm(RobotPartArm arm)
		{
			switch (arm)
			{
				case RobotPartArm.All:
				case RobotPartArm.Righty:
					return Arm.Righty;
				case RobotPartArm.Lefty:
					return Arm.Lefty;
				default:
					var message = $"Cannot convert {arm} to an arm of the robot.";
					log.Info(message);
					throw new Exception(message);
			}
		}

		/// <summary>
		/// Safeguarded move to a point.
		/// </summary>
		public bool GoToPoint(SixAxisPoint point, int coordinateSpace, RobotPartArm arm, bool? pathToPointIsSafe, bool locationCorrection = false)
		{
			if (!this.IsWarmReady() && pathToPointIsSafe != true)
			{
				log.Info($"Using non-safeguard call of MoveToPoint because pathToPointIsSafe not true.");
				return MoveToPoint(point, coordinateSpace, arm);
			}

			var robotArm = ToArm(arm);
			var spelPoint = GetPoint(point, false, false, coordinateSpace, robotArm);
			var command = "MOVE " + spelPoint.ToPointExpression(SpelPointRenderEnum.All);
			var response = SpelClient.SendSpelCommand(command, false);
			if (!SpelClient.IsSpelErrorResponse(response))
				return true;

			throw new RobotException(SpelClient.GetResponseError(response) + $"While going to point of {point.XYZ.X}, {point.XYZ.Y}, {point.XYZ.Z} : {point.UVW.U}, {point.UVW.V}, {point.UVW.W} in coordinate space {coordinateSpace}, CP allowed: {this.Robot.GetDefaultAllowedContinuousPathSetting()}");
		}

		/// <summary>
		/// Move to a point with continuous path motion.
		/// </summary>
		public bool MoveToPointContinuousPath(SixAxisPoint point, int coordinateSpace = 0, RobotPartArm arm = RobotPartArm.Righty)
		{
			if (!this.IsWarmReady())
			{
				log.Info($"Using non-continuous call of MoveToPoint because robot not warm ready.");
				return MoveToPoint(point, coordinateSpace, arm);
			}

			var robotArm = ToArm(arm);
			var spelPoint = GetPoint(point, false, false, coordinateSpace, robotArm);
			var command = "MOVEX " + spelPoint.ToPointExpression(SpelPointRenderEnum.All);
			if (this.Robot.GetDefaultAllowedContinuousPathSetting())
			{
				command += ",FINE 0,0";
			}

			var response = SpelClient.SendSpelCommand(command, false);
			if (!SpelClient.IsSpelErrorResponse(response))
				return true;

			throw new RobotException(SpelClient.GetResponseError(response) + $"While moving to point of {point.XYZ.X}, {point.XYZ.Y}, {point.XYZ.Z} : {point.UVW.U}, {point.UVW.V}, {point.UVW.W} in coordinate space {coordinateSpace}");
		}

		/// <summary>
		/// Safeguarded move to a point with continuous path motion.
		/// </summary>
		public bool GoToPointContinuousPath(SixAxisPoint point, int coordinateSpace, bool? pathToPointIsSafe = null)
		{
			if (!this.IsWarmReady() && pathToPointIsSafe != true)
			{
				log.Info($"Using non-safeguard call of MoveToPoint because pathToPointIsSafe not true.");
				return MoveToPoint(point, coordinateSpace, RobotPartArm.Righty);
			}

			var spelPoint = GetPoint(point, false, false, coordinateSpace, Arm.Righty);
			var command = "MOVE " + spelPoint.ToPointExpression(SpelPointRenderEnum.All);
			if (this.Robot.GetDefaultAllowedContinuousPathSetting())
			{
				command += ",FINE 0,0";
			}

			var response = SpelClient.SendSpelCommand(command, false);
			if (!SpelClient.IsSpelErrorResponse(response))
				return true;

			throw new RobotException(SpelClient.GetResponseError(response) + $"While going to point of {point.XYZ.X}, {point.XYZ.Y}, {point.XYZ.Z} : {point.UVW.U}, {point.UVW.V}, {point.UVW.W} in coordinate space {coordinateSpace}, CP allowed: {this.Robot.GetDefaultAllowedContinuousPathSetting()}");
		}

		/// <summary>
		/// Go by a Point3d
		/// </summary>
		/// <param name="pt">XYZ coordinates in 3D space (4th and 5th rotational values are constructed by relative noted in next parameter)</param>
		/// <param name="uvw">UVW coordinates in 3D space (4th and 5th rotational values are disregarded by this point definition and should be defined by next parameter)</param>
		/// <param name="coordinateSpace">WORLD or LOCAL coordinate space</param>
		/// <param name="rx">Local coordinate system based rotational value on Relative X within Range -360 to 360</param>
		/// <param name="ry">Local coordinate system based rotational value on Relative Y within Range -360 to 360</param>
		/// <param name="rz">Local coordinate system based rotational value on Relative Z within Range -360 to 360</param>
		/// <param name="tlu">0 = default. Defines the travel distance from nozzle in meters if SYS3 axis exists.Range: 0, 0.0001 to 1000 (m).</param>
		/// <param name="arm">Moving this Arm, <see cref="Arm"/></param>
		/// <returns>boolean of success</returns>
		/// <remarks>
		/// Ensure MotionMode (SPEED, ACCEL, ARM Factors, CONTROL,CP Factors, MOTOR) is specific before call this. <br />
		/// </remarks>
		public bool MoveInLocal(Point3d pt, Point3d uvw, int coordinateSpace, double? rx = null, double? ry = null, double? rz = null, double? tlu = null, RobotPartArm arm = RobotPartArm.Righty)
		{
			CreateMoveJCommand(new SixAxisPoint(pt, uvw), coordinateSpace, rx, ry, rz, tlu, false, false, ContinuousPathMode.Off, arm);

			return true;
		}

		/// <summary>
		/// Go by a Point3d
		/// </summary>
		/// <param name="pt">XYZ coordinates in 3D space (4th and 5th rotational values are constructed by relative noted in next parameter)</param>
		/// <param name="uvw">UVW coordinates in 3D space (4th and 5th rotational values are disregarded by this point definition and should be defined by next parameter)</param>
		/// <param name="coordinateSpace">WORLD or LOCAL coordinate space</param>
		/// <param name="rx">Local coordinate system based rotational value on Relative X within Range -360 to 360</param>
		/// <param name="ry">Local coordinate system based rotational value on Relative Y within Range -360 to 360</param>
		/// <param name="rz">Local coordinate system based rotational value on Relative Z within Range -360 to 360</param>
		/// <param name="tlu">0 = default. Defines the travel distance from nozzle in meters if SYS3 axis exists.Range: 0, 0.0001 to 1000 (m).</param>
		/// <param name="arm">Moving this Arm, <see cref="Arm"/></param>
		/// <param name="pathToPointIsSafe">True will invoke 'safeguarded' moves. When false or null on a platform that is not warm ready it will instead use a direct planer approach.</param>
		/// <returns>boolean of success</returns>
		/// <remarks>
		/// Ensure MotionMode (SPEED, ACCEL, ARM Factors, CONTROL,CP Factors, MOTOR) is specific before call this. <br />
		/// </remarks>
		public bool GoInLocal(Point3d pt, Point3d uvw, int coordinateSpace, double? rx = null, double? ry = null, double? rz = null, double? tlu = null, RobotPartArm arm = RobotPartArm.Righty, bool? pathToPointIsSafe = null, bool assumeLocal = false, bool power = false)
		{
			if (!this.IsWarmReady())
			{
				if (pathToPointIsSafe != true)
				{
					log.Info($"Using non-safeguard call of MoveInLocal because pathToPointIsSafe not true.");
					return MoveInLocal(pt, uvw, coordinateSpace, rx, ry, rz, tlu, arm);
				}
			}

			CreateMoveTCommand(new SixAxisPoint(pt, uvw), coordinateSpace, rx, ry, rz, tlu, false, false, ContinuousPathMode.Off, arm);

			return true;
		}

		/// <summary>
		/// Safeguarded move by a Point3d, regardless of whether the robot is warm ready.
		/// </summary>
		/// <param name="pt"></param>
		/// <param name="uvw"></param>
		/// <param name="coordinateSpace"></param>
		/// <param name="rx"></param>
		/// <param name="ry"></param>
		/// <param name="rz"></param>
		/// <param name="tlu"></param>
		/// <returns></returns>
		public bool UnsafeGoInLocal(Point3d pt, Point3d uvw, int coordinateSpace, double? rx = null, double? ry = null, double? rz = null, double? tlu = null)
		{
			CreateMoveTCommand(new SixAxisPoint(pt, uvw), coordinateSpace, rx, ry, rz, tlu, false, false, ContinuousPathMode.Off, RobotPartArm.Righty);

			return true;
		}

		/// <summary>
		/// Go by a Point3d
		/// </summary>
		/// <param name="pt">XYZ coordinates in 3D space (4th and 5th rotational values are constructed by relative noted in next parameter)</param>
		/// <param name="uvw">UVW coordinates in 3D space (4th and 5th rotational values are disregarded by this point definition and should be defined by next parameter)</param>
		/// <param name="coordinateSpace">WORLD or LOCAL coordinate space</param>
		/// <param name="rx">Local coordinate system based rotational value on Relative X within Range -360 to 360</param>
		/// <param name="ry">Local coordinate system based rotational value on Relative Y within Range -360 to 360</param>
		/// <param name="rz">Local coordinate system based rotational value on Relative Z within Range -360 to 360</param>
		/// <param name="tlu">0 = default. Defines the travel distance from nozzle in meters if SYS3 axis exists.Range: 0, 0.0001 to 1000 (m).</param>
		public bool MoveInLocalContinuousPath(Point3d pt, Point3d uvw, int coordinateSpace,
																						double? rx = null,
																						double? ry = null,
																						double? rz = null,
																						double? tlu = null)
		{
			if (!this.IsWarmReady())
			{
				log.Info($"Using non-safeguard call of MoveInLocalContinuousPath because robot not warm ready.");
				return MoveInLocal(pt, uvw, coordinateSpace, rx, ry, rz, tlu, RobotPartArm.Righty);
			}
			else
			{
				_ = this.MoveXYContinuousPath(pt.X, pt.Y, pt.Z, uvw.X, uvw.Y, uvw.Z, 0.0f, false, null, 1);
			}

			return true;
		}

		/// <summary>
		/// Go by a Point3d
		/// </summary>
		/// <param name="pt">XYZ coordinates in 3D space (4th and 5th rotational values are constructed by relative noted in next parameter)</param>
		/// <param name="uvw">UVW coordinates in 3D space (4th and 5th rotational values are disregarded by this point definition and should be defined by next parameter)</param>
		/// <param name="coordinateSpace">WORLD or LOCAL coordinate space</param>
		/// <param name="rx">Local coordinate system based rotational value on Relative X within Range -360 to 360</param>
		/// <param name="ry">Local coordinate system based rotational value on Relative Y within Range -360 to 360</param>
		/// <param name="rz">Local coordinate system based rotational value on Relative Z within Range -360 to 360</param>
		/// <param name="tlu">0 = default. Defines the travel distance from nozzle in meters if SYS3 axis exists.Range: 0, 0.0001 to 1000 (m).</param>
		/// <param name="arm">Moving this Arm, <see cref="Arm"/></param>
		/// <param name="pathToPointIsSafe">True will invoke 'safeguarded' moves. When false or null on a platform that is not warm ready it will instead use a direct planer approach.</param>
		public bool GoInLocalContinuousPath(Point3d pt, Point3d uvw, int coordinateSpace,
																				double? rx = null,
																				double? ry = null,
																				double? rz = null,
																				double? tlu = null,
																				RobotPartArm arm = RobotPartArm.Righty,
																				bool? pathToPointIsSafe = null)
		{
			if (!this.IsWarmReady())
			{
				if (pathToPointIsSafe != true)
				{
					log.Info($"Using non-safeguard call of MoveInLocalContinuousPath because pathToPointIsSafe not true.");
					return MoveInLocal(pt, uvw, coordinateSpace, rx, ry, rz, tlu, arm);
				}
			}

			CreateMoveTCommand(new SixAxisPoint(pt, uvw), coordinateSpace, rx, ry, rz, tlu, false, false, ContinuousPathMode.On, arm);

			return true;
		}

		/// <summary>
		/// Used by move with digital output logic.
		/// </summary>
		/// <param name="waitDelay">In seconds, where for instance 0.2 seconds is acceptable.</param>
		public bool MoveXY(double x, double y, double z,
											 double u, double v, double w,
											 float waitDelay,
											 bool state,
											 IEnumerable<OutputDigitalChannel> channels,
											 int coordinateSpace = 1)
		{
			var command = string.Empty;

			// Outputs are switched in the same command line as the move, so they change just
			// before motion with no round trip between them.
			if (channels != null)
			{
				command = channels.Aggregate(command, (c, channel) => c + "OP(" + channel.Channel + "," + (state == true ? "1" : "0") + ");");
			}

			if (waitDelay > 0)
			{
				command += $"Wait {waitDelay};";
			}

			var point = GetPoint(x, y, z, u, v, w, false, false, coordinateSpace, Arm.Righty);
			command += "MOVEX " + point.ToPointExpression(SpelPointRenderEnum.All);

			log.Debug($"Move XY Debug, COMMAND: " + command);

			var moveResponse = SpelClient.SendSpelCommand(command, false);

			if (!SpelClient.IsSpelErrorResponse(moveResponse))
				return true;

			throw new RobotException(SpelClient.GetResponseError(moveResponse) + $"While moving to world point of {x}, {y}, {z} : {u}, {v}, {w}");
		}

		/// <summary>
		/// Used by move with digital output logic.
		/// </summary>
		/// <param name="waitDelay">In seconds, where for instance 0.2 seconds is acceptable.</param>
		public bool MoveXYContinuousPath(double x, double y, double z,
																		double u, double v, double w,
																		float waitDelay,
																		bool state,
																		IEnumerable<OutputDigitalChannel> channels,
																		int coordinateSpace = 1)
		{
			if (!this.IsWarmReady())
			{
				log.Info($"Using non-safeguard call of MoveXYContinuousPath because robot not warm ready.");
				return MoveXY(x, y, z, u, v, w, waitDelay, state, channels, coordinateSpace);
			}

			var command = string.Empty;

			if (channels != null)
			{
				command = channels.Aggregate(command, (c, channel) => c + "OP(" + channel.Channel + "," + (state == true ? "1" : "0") + ");");
			}

			if (waitDelay > 0)
			{
				command += $"Wait {waitDelay};";
			}

			var point = GetPoint(x, y, z, u, v, w, false, false, coordinateSpace, Arm.Righty);
			command += "MOVEX " + point.ToPointExpression(SpelPointRenderEnum.All);
			if (this.Robot.GetDefaultAllowedContinuousPathSetting())
			{
				command += ",FINE 0,0";
			}

			// This is the only move sent with the second argument true.
			var moveResponse = SpelClient.SendSpelCommand(command, true);

			if (!SpelClient.IsSpelErrorResponse(moveResponse))
				return true;

			throw new RobotException(SpelClient.GetResponseError(moveResponse) + $"While moving to world point of {x}, {y}, {z} : {u}, {v}, {w}");
		}

		/// <inheritdoc cref="IEpsonRobot.MoveAuto(System.String)" />
		public bool MoveAuto(string label)
		{
			if (string.IsNullOrWhiteSpace(label))
				throw new ArgumentNullException(nameof(label));

			var moveResponse = SpelClient.SendSpelCommand("MOVEX " + label + "!0!", false);
			if (!SpelClient.IsSpelErrorResponse(moveResponse))
				return true;

			throw new RobotException(SpelClient.GetResponseError(moveResponse) + "While performing a MOVEX to point: " + label);
		}

		/// <inheritdoc cref="IEpsonRobot.GoAuto(System.String)" />
		public bool GoAuto(string label)
		{
			if (!this.IsWarmReady())
			{
				log.Info($"Using non-safeguard call of GoAuto because robot not warm ready.");
				return MoveAuto(label);
			}

			if (string.IsNullOrWhiteSpace(label))
				throw new ArgumentNullException(nameof(label));

			var moveResponse = SpelClient.SendSpelCommand("MOVE " + label + "!0!", false);

			if (!SpelClient.IsSpelErrorResponse(moveResponse))
				return true;

			throw new RobotException(SpelClient.GetResponseError(moveResponse) + "While performing a MOVE to point: " + label);
		}

		/// <inheritdoc cref="IEpsonRobot.SetAbsoluteOrientation(PointUVW, Int32)" />
		public bool SetAbsoluteOrientation(PointUVW orientation, int coordinateSpace = 0)
		{
			return SetAbsoluteOrientation(orientation.U, orientation.V, orientation.W, coordinateSpace);
		}

		/// <inheritdoc cref="IEpsonRobot.SetAbsoluteOrientation(Double,Double,Double,Int32)" />
		public bool SetAbsoluteOrientation(double u, double v, double w, int coordinateSpace = 0)
		{
			var relativeYawPitchRoll = GetRelativeOffset(0, 0, 0,
																												 u,
																												 v,
																												 w,
																												 0, 0, 0, 0);
			var moveResponse = SpelClient.SendSpelCommand($"LMODIFY {coordinateSpace}, {relativeYawPitchRoll.ToAbsoluteOffsetExpression(SpelOffsetRenderEnum.RotationOnly, true)}", false);
			if (!SpelClient.IsSpelErrorResponse(moveResponse))
				return true;

			throw new RobotException(SpelClient.GetResponseError(moveResponse) + $"While setting absolute orientation to {u}°, {v}°, {w}°");
		}

		/// <inheritdoc cref="IEpsonRobot.PrepareToMove" />
		public void PrepareToMove()
		{
			log.Info($"{nameof(PrepareToMove)} started.");
			var overtime = Stopwatch.StartNew();

			SoftResetController();

			Motor = true;
			SetTool(0);
			SetCollisionDetection(false);

			// final logic because handles control too
			if (this.Robot.GetAllowedPowerLowSetting() == this.Robot.GetAllowedPowerHighSetting())
				PowerHigh = this.Robot.GetAllowedPowerHighSetting();

			overtime.Stop();
			log.Info($"{nameof(PrepareToMove)} performed in {overtime.ElapsedMilliseconds} ms");

			// Records the state PrepareToMove set up, so IsReadyToMove can check it without
			// queries.
			this._motor = new RobotControlParameterEvent<bool>(true);
			this._tool = new RobotControlParameterEvent<int>(0);
			this._toolDefinition = null;
			this._collisionDetectStatusList = new RobotControlParameterEvent<bool>(false);
		}

		/// <inheritdoc cref="IRobotProvider" />
		public bool IsReadyToMove
		{
			get
			{
				if (!IsConnected)
				{
					log.Info($"{nameof(IRobotProvider.IsConnected)} false to {nameof(IRobotProvider.IsReadyToMove)}");
					return false;
				}

				if (IsEmergencyStopped)
				{
					log.Info($"IsEmergencyStopped to {nameof(IRobotProvider.IsReadyToMove)}");
					return false;
				}

				if (IsSafetyOn)
				{
					log.Info($"{nameof(IRobotProvider.IsSafetyOn)} to {nameof(IRobotProvider.IsReadyToMove)}");
					return false;
				}

				if (this._motor == null)
				{
					log.Info($"{nameof(EpsonParallel.IsReadyToMove)} false to {nameof(this._motor)} NULL");
					return false;
				}

				if (!this._motor.Value)
				{
					log.Info($"{nameof(EpsonParallel.IsReadyToMove)} false to {nameof(this._motor.Value)} false");
					return false;
				}

				if (this._pwrHigh == null)
				{
					log.Info($"{nameof(EpsonParallel.IsReadyToMove)} false to {nameof(this._pwrHigh)} NULL");
					return false;
				}

				if (this._tool == null)
				{
					log.Info($"{nameof(EpsonParallel.IsReadyToMove)} false to {nameof(this._tool)} NULL");
					return false;
				}

				if (this._tool.Value != 0)
				{
					log.Info($"{nameof(EpsonParallel.IsReadyToMove)} false to {nameof(this._tool)} not 0");
					return false;
				}

				if (this._collisionDetectStatusList == null)
				{
					log.Info($"{nameof(EpsonParallel.IsReadyToMove)} false to {nameof(this._collisionDetectStatusList)} NULL");
					return false;
				}

				log.Info($"{nameof(EpsonParallel.IsReadyToMove)} true");
				return true;
			}
		}

		/// <summary>
		/// Send a PRINT command to the controller.
		/// </summary>
		/// <param name="output"></param>
		/// <returns></returns>
		/// <exception cref="ArgumentNullException"></exception>
		public string Print(string output)
		{
			if (string.IsNullOrWhiteSpace(output))
				throw new ArgumentNullException(nameof(output));

			var response = SpelClient.SendSpelCommand("PRINT " + output, false);
			return response;
		}

		/// <summary>
		/// Print the current position.
		/// </summary>
		/// <returns></returns>
		public string PrintCurrentPosition(int worldSpace)
		{
			if (worldSpace < 0)
				throw new ArgumentException(nameof(worldSpace));

			var response = SpelClient.SendSpelCommand($"WHERE({worldSpace})", false);
			return response;
		}

		/// <summary>
		/// Command the robot to stop printing through Print State.
		/// </summary>
		public void RequestFinish()
		{
			// request cancel if printing
			if (PrintState == PrintStates.Printing)
			{
				PrintState = PrintStates.Finishing;
			}
		}

		/// <summary>
		/// Command the robot to pause printing through Print State.
		/// </summary>
		/// <remarks>
		/// Button pressing should override code.
		/// </remarks>
		public void RequestPause()
		{
			lock (this._updateLock)
			{
				// The state before the pause is saved only on the first pause from a non-printing
				// state; pausing while printing restores Ready on resume.
				if (PrintState != PrintStates.Printing && PrintState != PrintStates.Paused)
				{
					this._pausePreviousPrinterState = PrintState;
					this._pausePreviousStepDescription = StepDescription;
				}

				PrintState = PrintStates.Paused;
			}
		}

		/// <summary>
		/// Command the robot to resume printing through Print State.
		/// </summary>
		public void RequestResume()
		{
			lock (this._updateLock)
			{
				if (PrintState == PrintStates.Paused)
				{
					PrintState = this._pausePreviousPrinterState;
					StepDescription = this._pausePreviousStepDescription;
				}

				// Cleared after every resume, so a second resume cannot restore an old state.
				this._pausePreviousPrinterState = PrintStates.Ready;
				this._pausePreviousStepDescription = string.Empty;
			}
		}

		/// <summary>
		/// Request the robot to promptly stop without cache options.
		/// </summary>
		public void RequestCancel()
		{
			log.Info($"Canceling Epson parallel operation from {nameof(RequestCancel)}");
			PrintState = PrintStates.Finishing;
		}

		/// <summary>
		/// Reset System Fault, etc.
		/// </summary>
		private bool DigitalReset()
		{
			return this.Robot.ResolveResetStateIssues();
		}

		/// <summary>
		/// Reset System Fault, etc.
		/// </summary>
		public bool SoftResetController()
		{
			log.Info($"{nameof(SoftResetController)}");
			if (!DigitalReset())
			{
				log.Error($"Could not {nameof(DigitalReset)} the Epson robot.");
				return false;
			}

			// clear context
			this._speed = null;
			this._accel = null;
			this._rotationSpeed = null;
			this._rotationAccel = null;
			this._tool = null;
			this._pwrHigh = new RobotControlParameterEvent<bool>(false);

			var client = SpelClient;
			// With no SPEL client, the reset goes through the remote ethernet client.
			if (client == null)
			{
				this._remoteEthernetClient.Reset();
				return true;
			}

			var response = SpelClient.SendSpelCommand("RESET SYSTEM", false);
			if (SpelClient.IsSpelErrorResponse(response))
				throw new RobotException(SpelClient.GetResponseError(response));

			return true;
		}

		/// <summary>
		/// Forget all cached control parameters of the controller.
		/// </summary>
		private void LogSoftReset()
		{
			log.Info($"{nameof(LogSoftReset)}");
			this._speed = null;
			this._accel = null;
			this._rotationAccel = null;
			this._rotationSpeed = null;
			this._motor = null;
			this._pwrHigh = null;
			this._tool = null;
			this._toolDefinition = null;
			this._collisionDetectStatusList = null;
		}

		/// <inheritdoc cref="IGpioManager.Run()" />
		public void Run()
		{
			Connect();
		}

		/// <inheritdoc cref="IEpsonRobot.SetAutomatedBrake(Int32,Boolean)" />
		public bool SetAutomatedBrake(int jointIndex, bool value)
		{
			if (jointIndex < 0)
				throw new ArgumentException(nameof(jointIndex));
			// Joints 0 to 5 map to BRKSET joints 1 to 6; releasing a brake turns the motor off
			// first.
			if (jointIndex > 5)
				throw new ArgumentException(nameof(jointIndex));

			jointIndex++;
			if (!value)
			{
				Motor = false;
			}

			var brakeResponse = SpelClient.SendSpelCommand($"BRKSET {(value ? "ON" : "OFF")}, {jointIndex}", false);
			if (!SpelClient.IsSpelErrorResponse(brakeResponse))
				return true;

			throw new RobotException(SpelClient.GetResponseError(brakeResponse) + $"While setting Automated brake of joint {jointIndex} to {value}");
		}

		/// <inheritdoc cref="IGpioManager.SetDigitalOutput(Int32,Boolean)" />
		public bool SetDigitalOutput(int outputNumber, bool isOn)
		{
			if (outputNumber < 0)
				throw new ArgumentException($"output number should be 0-15, {outputNumber} not invalid.");

			var client = SpelClient;
			if (client == null)
			{
				this._remoteEthernetClient.SetDigitalOutput(outputNumber, isOn);
			}
			else
			{
				var response = SpelClient.SendSpelCommand($"{(isOn ? "ON" : "OFF")} {outputNumber}", false);
				if (SpelClient.IsSpelErrorResponse(response))
					throw new RobotException(SpelClient.GetResponseError(response + $"While performing set digital output of {outputNumber}, to {isOn}"));
			}

			// reference for ui element access
			var rci = this._calibration.Channels.OutputDigital(OutputDigitalEnum.RobotControllerIndicatorLED, true);
			// Raises HepaFanChanged for the indicator LED output, and the diagnostic output event
			// for every write.
			if (rci.HasValue && outputNumber == rci.Value)
				Utilities.HandleBeginInvoke(HepaFanChanged, new DigitalValueChangedEventArgs(outputNumber, isOn));

			var itemChannel = this._calibration.Channels.GetOutputDigitalEnumsFromChannelNumber(outputNumber, GpioManager.RobotControllerDeviceName);
			var args = new DiagnosticDigitalOutputsChangedEventArgs();
			args.Outputs.Add(new DiagnosticDigitalOutputsChangedEventArgs.DigitalOutput(outputNumber, itemChannel, DateTime.UtcNow)
			{
				Value = isOn ? 1 : 0
			});

			Utilities.HandleBeginInvoke(RobotDigitalOutputsChanged, args);

			return true;
		}

		/// <inheritdoc cref="IGpioManager.SetDigitalOutputRetryAsync(Int32,Boolean)" />
		public async Task<bool> SetDigitalOutputRetryAsync(int outputNumber, bool isOn)
		{
			if (outputNumber < 0)
				throw new ArgumentException($"output number should be 0-15, {outputNumber} not invalid.");

			var client = SpelClient;
			if (client == null)
			{
				await this._remoteEthernetClient.SetDigitalOutputRetryAsync(outputNumber, isOn);
			}
			else
			{
				var response = SpelClient.SendSpelCommand($"{(isOn ? "ON" : "OFF")} {outputNumber}", false);
				if (SpelClient.IsSpelErrorResponse(response))
					throw new RobotException(SpelClient.GetResponseError(response + $"While performing set digital output of {outputNumber}, to {isOn}"));
			}

			// reference for ui element access
			var rci = this._calibration.Channels.OutputDigital(OutputDigitalEnum.RobotControllerIndicatorLED, true);
			if (rci.HasValue && outputNumber == rci.Value)
				Utilities.HandleBeginInvoke(HepaFanChanged, new DigitalValueChangedEventArgs(outputNumber, isOn));

			var itemChannel = this._calibration.Channels.GetOutputDigitalEnumsFromChannelNumber(outputNumber, GpioManager.RobotControllerDeviceName);
			var args = new DiagnosticDigitalOutputsChangedEventArgs();
			args.Outputs.Add(new DiagnosticDigitalOutputsChangedEventArgs.DigitalOutput(outputNumber, itemChannel, DateTime.UtcNow)
			{
				Value = isOn ? 1 : 0
			});

			Utilities.HandleBeginInvoke(RobotDigitalOutputsChanged, args);

			return true;
		}

		/// <inheritdoc cref="IGpioManager.SetOutputAsync(Int32,Boolean)" />
		public Task<bool> SetOutputAsync(int outputNumber, bool isOn)
		{
			return Task.Run(() =>
			{
				// reference for ui element access
				var rci = this._calibration.Channels.OutputDigital(OutputDigitalEnum.RobotControllerIndicatorLED, true);
				if (rci.HasValue && outputNumber == rci.Value)
					Utilities.HandleBeginInvoke(HepaFanChanged, new DigitalValueChangedEventArgs(outputNumber, isOn));

				return SetDigitalOutput(outputNumber, isOn);
			});
		}

		/// <inheritdoc cref="IEpsonRobot.SetTool(Int32)" />
		public void SetTool(int tool)
		{
			if (tool < 0)
				throw new ArgumentException(nameof(tool));

			var toolResponse = SpelClient.SendSpelCommand($"TLSET {tool}", false);
			if (SpelClient.IsSpelErrorResponse(toolResponse))
				throw new RobotException(SpelClient.GetResponseError(toolResponse) + $"While setting tool to {tool}");

			this._tool = new RobotControlParameterEvent<int>(tool);
		}

		/// <inheritdoc cref="IEpsonRobot.WaitForStop"></inheritdoc>
		public bool WaitForStop()
		{
			var waitResponse = SpelClient.SendSpelCommand("WAIT RP=0", false);
			if (SpelClient.IsSpelErrorResponse(waitResponse))
				throw new RobotException(SpelClient.GetResponseError(waitResponse));

			return true;
		}

		/// <summary>
		/// Print a labeled point in a coordinate space, optionally with a tool.
		/// </summary>
		private ISpelPoint GetPoint(string label, int coordinateSpace, int? tool)
		{
			var point = string.Empty;
			try
			{
				var command = "PRINT ";
				var labelPart = label;
				// The coordinate space is omitted for 0; the tool is added after a slash.
				var coordinateSpacePart = coordinateSpace > 0 ? "," + coordinateSpace.ToString() : string.Empty;
				var toolPart = tool.HasValue ? "/" + tool.Value : string.Empty;
				var response = SpelClient.SendSpelCommand(command + labelPart + coordinateSpacePart + toolPart, false);
				point = response;

				ISpelPoint parsedPoint;
				switch (this.EpsonJointedArmRobot.NumberOfJoints)
				{
					case 4:
						parsedPoint = new FourAxisSpelPoint();
						break;
					case 6:
						parsedPoint = new SixAxisSpelPoint();
						break;
					default:
						throw new NotSupportedException($"{this.EpsonJointedArmRobot.NumberOfJoints} is not recognized by {nameof(GetPoint)}");
				}

				parsedPoint.FromSpelPrintCommandResponse(response, coordinateSpace);
				return parsedPoint;
			}
			catch (Exception ex)
			{
				log.Error("Error in parsing Epson response of " + point + ":", ex);
				throw;
			}
		}

		/// <inheritdoc cref="IEpsonRobot.ConvertCoordinate(SixAxisPoint,Int32,Int32)"/>
		public SixAxisPoint ConvertCoordinate(SixAxisPoint point, int sourceCoordinateSpace, int destinationCoordinateSpace)
		{
			var converted = GetPoint(point, Arm.None, Elbow.None, Wrist.None, false, false, 0);
			return GetPoint(converted.ToPointExpression(SpelPointRenderEnum.PositionOnly) ?? string.Empty, sourceCoordinateSpace, destinationCoordinateSpace).ToSixAxisPoint();
		}

		/// <summary>
		/// Convert a point expression from one coordinate space to another.
		/// </summary>
		/// <param name="point"></param>
		/// <param name="sourceCoordinateSpace"></param>
		/// <param name="destinationCoordinateSpace"></param>
		/// <returns></returns>
		private ISpelPoint GetPoint(string point, int sourceCoordinateSpace, int destinationCoordinateSpace)
		{
			var response = string.Empty;
			try
			{
				var command = $"PRINT P_CNV({point},{sourceCoordinateSpace},{destinationCoordinateSpace})";
				response = SpelClient.SendSpelCommand(command, false);

				ISpelPoint parsedPoint;
				switch (this.EpsonJointedArmRobot.NumberOfJoints)
				{
					case 4:
						parsedPoint = new FourAxisSpelPoint();
						break;
					case 6:
						parsedPoint = new SixAxisSpelPoint();
						break;
					default:
						throw new NotSupportedException($"{this.EpsonJointedArmRobot.NumberOfJoints} is not recognized by {nameof(GetPoint)}");
				}

				parsedPoint.FromSpelPrintCommandResponse(response, destinationCoordinateSpace);
				return parsedPoint;
			}
			catch (Exception ex)
			{
				log.Error("Error in parsing Epson response of " + response + ":", ex);
				throw;
			}
		}

		/// <inheritdoc cref="IEpsonRobot.WorldPositionToLocal(SixAxisPoint, Int32)"/>
		public SixAxisPoint WorldPositionToLocal(SixAxisPoint point, int coordinateSpace = 1)
		{
			var pt = GetPoint(point, Arm.None, Elbow.None, Wrist.None, false, false, 0);

			var localPoint = GetPoint(pt.ToPointExpression(SpelPointRenderEnum.PositionOnly) ?? string.Empty, coordinateSpace, (int?)null);
			return localPoint.ToSixAxisPoint();
		}

		/// <inheritdoc cref="IEpsonRobot.IsNear(SixAxisPoint, float, float, float, float, float, float)"/>
		public bool IsNear(SixAxisPoint point, float xDelta = 0.01f, float yDelta = 0.01f, float zDelta = 0.01f, float uDelta = 0.01f, float vDelta = 0.01f, float wDelta = 0.01f)
		{
			var currentPose = GetFullPositionAsSixAxisPoint(1);
			if (Math.Abs(currentPose.XYZ.X - point.XYZ.X) > xDelta)
				return false;

			if (Math.Abs(currentPose.XYZ.Y - point.XYZ.Y) > yDelta)
				return false;

			if (Math.Abs(currentPose.XYZ.Z - point.XYZ.Z) > zDelta)
				return false;

			if (Math.Abs(currentPose.UVW.U - point.UVW.U) > uDelta)
				return false;

			if (Math.Abs(currentPose.UVW.V - point.UVW.V) > vDelta)
				return false;

			if (Math.Abs(currentPose.UVW.W - point.UVW.W) > wDelta)
				return false;

			return true;
		}

		/// <inheritdoc cref="IEpsonRobot.IsNear(Point3d, float, float, float)"/>
		public bool IsNear(Point3d point, float xDelta = 0.01f, float yDelta = 0.01f, float zDelta = 0.01f)
		{
			// slightly faster method when this only contains points, noted by lack of UVW specificity of this method
			var currentPose = this.Position;
			if (Math.Abs(currentPose.X - point.X) > xDelta)
				return false;

			if (Math.Abs(currentPose.Y - point.Y) > yDelta)
				return false;

			if (Math.Abs(currentPose.Z - point.Z) > zDelta)
				return false;

			return true;
		}

		/// <inheritdoc cref="IEpsonRobot.SetTorqueControlModeLimits" />
		public bool SetTorqueControlModeLimits(List<int> jointTorqueLimitPercentageList)
		{
			var epsonJointCount = this.EpsonJointedArmRobot.NumberOfJoints;
			if (jointTorqueLimitPercentageList.Count != epsonJointCount)
				throw new ArgumentOutOfRangeException($"Joint Torque limit list {jointTorqueLimitPercentageList} must equal number of joint count of {this.EpsonJointedArmRobot.NumberOfJoints}");

			// A torque limit entry of -1 is allowed and means not specified.
			var command = $"TLSET 2,";
			for (int jointNumber = 0; jointNumber < jointTorqueLimitPercentageList.Count; jointNumber++)
			{
				var torqueLimit = ValidateTorqueLimit(jointTorqueLimitPercentageList[jointNumber]);
				command += torqueLimit.ToString();
				if (jointNumber < jointTorqueLimitPercentageList.Count - 1)
				{
					command += ",";
				}
			}

			var response = SpelClient.SendSpelCommand(command, false);
			return !SpelClient.IsSpelErrorResponse(response);
		}

		/// <summary>
		/// TLSET requires values between 1 and 100,
		/// -1 means not specified
		/// </summary>
		/// <param name="value">null will return -1</param>
		/// <returns>-1 or value between 1 and 100, inclusive</returns>
		/// <exception cref="InvalidOperationException"></exception>
		private static int ValidateTorqueLimit(int? value)
		{
			if (!value.HasValue)
				value = -1;

			// Allowed range: -1 or 1 to 100.
			if (value < -1 || value == 0 || value > 100)
				throw new InvalidOperationException($"Torque limit required to be -1 or between 1 and 100, inclusive, value is currently {value}");

			return value.Value;
		}

		/// <inheritdoc cref="IEpsonRobot.SetTorqueLimitsToMax(Boolean)" />
		public bool SetTorqueLimitsToMax(bool powerHigh)
		{
			// maximum values
			if (!GetTorqueLimitsMax(powerHigh, out var torqueLimitsList))
				return false;

			return torqueLimitsList != null && SetTorqueLimits(powerHigh, torqueLimitsList);
		}

		/// <inheritdoc cref="IEpsonRobot.SetTorqueLimits(Boolean,Int32)" />
		public bool SetTorqueLimits(bool powerHigh, int limit)
		{
			// validation
			limit = ValidateTorqueLimit(limit);

			var trqCommand = $"TLSET 0,";
			if (powerHigh)
			{
				trqCommand = $"TLSET 1,";
			}

			if (trqCommand == "TLSET 0," && !IsSupported(7, 2, 0, 7))
				return false;

			var torqueLimitResponse = SpelClient.SendSpelCommand($"{trqCommand} {limit}", false);
			return !SpelClient.IsSpelErrorResponse(torqueLimitResponse);
		}

		/// <inheritdoc cref="IEpsonRobot.SetTorqueLimitStop(List{Boolean})" />
		public bool SetTorqueLimitStop(List<bool> jointStopOnOrOffList)
		{
			var epsonJointCount = this.EpsonJointedArmRobot.NumberOfJoints;
			if (jointStopOnOrOffList.Count != epsonJointCount)
				throw new ArgumentOutOfRangeException($"Joint Torque limit list {jointStopOnOrOffList} must equal number of joint count of {this.EpsonJointedArmRobot.NumberOfJoints}");

			int jointNumber = 1;
			foreach (bool set in jointStopOnOrOffList)
			{
				var onoff = set ? "ON" : "OFF";
				var deviationErrorCommand = $"JTSTOP {onoff},{jointNumber}";
				var deviationErrorResponse = SpelClient.SendSpelCommand(deviationErrorCommand, false);
				if (SpelClient.IsSpelErrorResponse(deviationErrorResponse))
					return false;

				var i2tErrorCommand = $"PJTSTOP {onoff},{jointNumber}";
				var i2tErrorResponse = SpelClient.SendSpelCommand(i2tErrorCommand, false);
				if (SpelClient.IsSpelErrorResponse(i2tErrorResponse))
					return false;

				jointNumber++;
			}

			return true;
		}

		/// <inheritdoc cref="IEpsonRobot.SetTorqueLimits(Boolean,List{Int32})" />
		public bool SetTorqueLimits(bool powerHigh, List<int> jointTorqueLimitPercentageList)
		{
			// validation
			var epsonJointCount = this.EpsonJointedArmRobot.NumberOfJoints;
			if (jointTorqueLimitPercentageList.Count != epsonJointCount)
				throw new ArgumentOutOfRangeException($"Joint Torque limit list {jointTorqueLimitPercentageList} must equal number of joint count of {this.EpsonJointedArmRobot.NumberOfJoints}");
			for (var a = 0; a < jointTorqueLimitPercentageList.Count; a++)
			{
				jointTorqueLimitPercentageList[a] = ValidateTorqueLimit(jointTorqueLimitPercentageList[a]);
			}

			// pre-defaults
			var maxLimitList = this.EpsonJointedArmRobot.MaximumTorque(powerHigh);
			for (var j = 0; j < jointTorqueLimitPercentageList.Count; j++)
			{
				// At low power, no joint may exceed the maximum torque list.
				if (powerHigh == false && jointTorqueLimitPercentageList[j] > maxLimitList[j])
					return false;
			}

			// send
			var trqCommand = $"TLSET 0,";
			if (powerHigh)
			{
				trqCommand = $"TLSET 1,";
			}

			if (trqCommand == "TLSET 0," && !IsSupported(7, 2, 0, 7))
				return false;

			for (int i = 0; i < jointTorqueLimitPercentageList.Count; i++)
			{
				trqCommand += $"{jointTorqueLimitPercentageList[i]}";
				if (i < jointTorqueLimitPercentageList.Count - 1)
				{
					trqCommand += $",";
				}
			}

			var torqueLimitResponse = SpelClient.SendSpelCommand(trqCommand, false);
			return !SpelClient.IsSpelErrorResponse(torqueLimitResponse);
		}

		/// <inheritdoc cref="IEpsonRobot.GetTorqueLimits" />
		public bool GetTorqueLimits(bool powerHigh, out List<int> jointTorqueLimitPercentageList)
		{
			jointTorqueLimitPercentageList = null;
			var trqCommand = $"TLSET 0,";
			if (powerHigh)
			{
				trqCommand = $"TLSET 1,";
			}

			if (trqCommand == "TLSET 0," && !IsSupported(7, 2, 0, 7))
				return false;

			var torqueLimitResponse = SpelClient.SendSpelCommand(trqCommand ?? string.Empty, false);
			// The result of GetResponseError is checked here instead of the raw response.
			var validate = SpelClient.IsSpelErrorResponse(SpelClient.GetResponseError(torqueLimitResponse));
			if (validate)
				return false;

			var responseMatches = this._trqPattern.Matches(torqueLimitResponse);
			if (responseMatches.Count != this.EpsonJointedArmRobot.NumberOfJoints)
				return false;

			jointTorqueLimitPercentageList = new List<int>();
			for (int i = 0; i < this.EpsonJointedArmRobot.NumberOfJoints; i++)
			{
				var validateInt = int.TryParse(responseMatches[i].Groups[1].Value, out var intValue);
				if (!validateInt)
				{
					jointTorqueLimitPercentageList = null;
					return false;
				}
				jointTorqueLimitPercentageList.Add(intValue);
			}

			return true;
		}

		/// <inheritdoc cref="IEpsonRobot.GetTorqueLimitsMax(Boolean,out List{Int32})" />
		public bool GetTorqueLimitsMax(bool powerHigh, out List<int> jointTorqueLimitPercentageList)
		{
			jointTorqueLimitPercentageList = new List<int>(this.EpsonJointedArmRobot.NumberOfJoints);
			// maximum values
			var torqueLimitsList = this.EpsonJointedArmRobot.MaximumTorque(powerHigh);

			// send
			if (powerHigh)
			{
				for (int i = 0; i < this.EpsonJointedArmRobot.NumberOfJoints; i++)
				{
					jointTorqueLimitPercentageList.Add(torqueLimitsList[i]);
				}
			}
			else
			{
				if (!IsSupported(7, 2, 0, 7))
					return false;

				for (int i = 0; i < this.EpsonJointedArmRobot.NumberOfJoints; i++)
				{
					jointTorqueLimitPercentageList.Add(torqueLimitsList[i]);
				}
			}

			return true;
		}

		/// <inheritdoc cref="IEpsonRobot.GetCollisionDetection(out List{Boolean})" />
		public bool GetCollisionDetection(out List<bool> collisionDetectionStatusList)
		{
			collisionDetectionStatusList = null;
			if (!IsSupported(7, 2, 0, 7))
				return false;

			var getCollisionSens = SpelClient.SendSpelCommand("CU 7, 2, 0, 6", false);
			if (SpelClient.IsSpelErrorResponse(getCollisionSens))
				throw new RobotException(SpelClient.GetResponseError(getCollisionSens));

			Match match = this._collisionDetectPattern.Match(getCollisionSens);

			int jointNumber, jointCount;
			jointCount = this.EpsonJointedArmRobot.NumberOfJoints;
			string groupNumber, statusMessage;
			collisionDetectionStatusList = new List<bool>();

			for (jointNumber = 0; jointNumber < jointCount; jointNumber++)
			{
				// Named groups "1" to "6" are the unnamed capture groups of the pattern, one per
				// joint.
				groupNumber = string.Format("{0}", jointNumber + 1);
				statusMessage = match.Groups[groupNumber].Value;
				switch (statusMessage)
				{
					case "1":
						collisionDetectionStatusList.Add(true);
						break;
					case "0":
						collisionDetectionStatusList.Add(false);
						break;
					default:
						throw new NotImplementedException($"{match.Groups[groupNumber].Value} on Collision Detection not handled at this time for {jointNumber} joint.");
				}
			}

			return true;
		}

		/// <inheritdoc cref="IEpsonRobot.SetCollisionDetection(Boolean)" />
		public bool SetCollisionDetection(bool state)
		{
			if (!IsSupported(7, 2, 0, 7))
				return false;

			// With no cached value, the hardware is asked first, and nothing is sent if every
			// joint already matches.
			if (this._collisionDetectStatusList == null)
			{
				var match = GetCollisionDetection(out var collisionDetectionStatusList);
				bool setMatches = true;
				if (match)
				{
					foreach (bool c in collisionDetectionStatusList)
					{
						if (c != state)
						{
							setMatches = false;
							break;
						}
					}

					if (setMatches)
					{
						this._collisionDetectStatusList = new RobotControlParameterEvent<bool>(state);
						log.Debug($"No need to set the Collision Detection to {state} since the hardware sent {this._collisionDetectStatusList.Value}.");
						return true;
					}
				}
			}
			else if (this._collisionDetectStatusList.Value == state)
			{
				log.Debug($"No need to set the Collision Detection to {state} since it is matching to the user value at {this._collisionDetectStatusList.WhenSet} which is {this._collisionDetectStatusList.Value},.");
				return true;
			}

			var command = "ON";
			if (!state)
			{
				command = "OFF";
			}

			log.Info(state ? "enabling collision detection" : "disabling collision detection");
			var response = SpelClient.SendSpelCommand("CU 7, 2, 0, 6, " + command, false);
			if (SpelClient.IsSpelErrorResponse(response))
				throw new RobotException(SpelClient.GetResponseError(response) + $"While setting collision detection to {state}");

			this._collisionDetectStatusList = new RobotControlParameterEvent<bool>(state);
			log.Info(state ? "Collision detection is enabled!" : "Collision detection is disabled!");
			return true;
		}

		/// <inheritdoc cref="IEpsonRobot.SetCollisionDetection(Int32,Boolean)" />
		public bool SetCollisionDetection(int jointNumber, bool state)
		{
			if (!IsSupported(7, 2, 0, 7))
				return false;

			if (jointNumber <= 0 || jointNumber > this.EpsonJointedArmRobot.NumberOfJoints)
				throw new NotSupportedException($"Joint {jointNumber} is not defined in this robot model of {this.EpsonJointedArmRobot.NumberOfJoints} joints.");

			var command = "ON";
			if (!state)
			{
				command = "OFF";
			}

			command = $"{command}, {jointNumber}";

			var response = SpelClient.SendSpelCommand("CU 7, 2, 0, 6, " + command, false);
			if (SpelClient.IsSpelErrorResponse(response))
				throw new RobotException(SpelClient.GetResponseError(response) + $"While setting collision detection on joint {jointNumber} to {state}");

			return true;
		}

		/// <summary>
		/// Read an encoded controller version number.
		/// </summary>
		/// <param name="level">0 - 10</param>
		/// <param name="version">The encoded version number.</param>
		/// <returns>True when the version was read.</returns>
		private bool GetVersion(int level, out int version)
		{
			version = 0;

			if (level < 0 || level > 10)
				throw new NotSupportedException($"Level of {level} is not defined in the controller, only 0 - 10 is available.");

			var response = Print($"VRDEF({level},EpsonRC80Major)");
			var match = this._versionPattern.Match(response);
			if (SpelClient.IsSpelErrorResponse(response))
				return false;

			var parsed = int.TryParse(match.Groups[1]
				.Value, out version);

			return parsed;
		}

		/// <summary>
		/// Read the controller version.
		/// </summary>
		/// <param name="versionMajor"></param>
		/// <param name="versionMinor"></param>
		/// <param name="versionBuild"></param>
		/// <param name="versionRevision"></param>
		/// <returns></returns>
		private bool GetVersions(out int? versionMajor, out int? versionMinor, out int? versionBuild, out int? versionRevision)
		{
			versionMajor = versionBuild = versionMinor = versionRevision = null;

			var parsed = GetVersion(9, out var version);
			if (!parsed)
				return false;

			// Decodes a packed version. Example: 7020007 gives 7.2.0.7.
			versionMajor = version / 1000000;
			version -= versionMajor.Value * 1000000;

			versionMinor = version / 10000;
			version -= versionMinor.Value * 10000;

			versionBuild = version / 100;
			version -= versionBuild.Value * 100;

			versionRevision = version;
			return true;
		}

		/// <summary>
		/// Check to see if the controller version is at least the required version.
		/// </summary>
		/// <param name="paramMajor">major version</param>
		/// <param name="paramMinor">minor version</param>
		/// <param name="paramBuild">build version</param>
		/// <param name="paramRevision">revision version</param>
		/// <returns></returns>
		private bool IsSupported(int paramMajor, int paramMinor, int paramBuild, int paramRevision)
		{
			// The version is read once and cached; a failed read leaves the fields null, so the
			// next call tries again.
			if (!this._epsonVersionMajor.HasValue || !this._epsonVersionMinor.HasValue || !this._epsonVersionBuild.HasValue || !this._epsonVersionRevision.HasValue)
			{
				var versionParsedSuccessfully = GetVersions(out this._epsonVersionMajor, out this._epsonVersionMinor, out this._epsonVersionBuild, out this._epsonVersionRevision);

				if (!versionParsedSuccessfully)
					return false;

				if (!this._epsonVersionMajor.HasValue || !this._epsonVersionMinor.HasValue || !this._epsonVersionBuild.HasValue || !this._epsonVersionRevision.HasValue)
					return false;
			}

			var currentSupport = new Version(this._epsonVersionMajor.Value, this._epsonVersionMinor.Value, this._epsonVersionBuild.Value, this._epsonVersionRevision.Value);
			var required = new Version(paramMajor, paramMinor, paramBuild, paramRevision);

			return currentSupport >= required;
		}

		/// <inheritdoc cref="IEpsonRobot.Curve(String,ISpelPoint[],Nullable{Int32},IEnumerable{OutputDigitalChannel})" />
		public void Curve(string filename, ISpelPoint[] points, int? earlyRetractPointIndex = null, IEnumerable<OutputDigitalChannel> channels = null)
		{
			if (points == null)
				throw new ArgumentNullException(nameof(points));

			// minimum of: number of points and 2 sides of the curve
			if (points.Length < 3)
				throw new ArgumentException($"There should be at least {3} points.");

			// maximum curve size in a file
			if (points.Length > 200)
				throw new ArgumentException($"The number of points must be less than {200}");

			this._pointsClient.CreateCurveFile(filename, points, earlyRetractPointIndex, channels);
		}

		/// <inheritdoc cref="IEpsonRobot.CvMove(String,ContinuousPathMode,Double,PathDispensingMode,IEnumerable{OutputDigitalChannel},Boolean)" />
		public void CvMove(string filename, ContinuousPathMode cpMode, double waitDelay, PathDispensingMode dispenseMode, IEnumerable<OutputDigitalChannel> channels, bool filePointsCheckedForSafeBounds = false)
		{
			var startCommand = string.Empty;
			foreach (var channel in channels)
			{
				if (dispenseMode == PathDispensingMode.StartDispensing || dispenseMode == PathDispensingMode.StartAndStopDispensing)
				{
					startCommand += "OP(" + channel.Channel + ",ON);";
				}
			}

			if (waitDelay > 0)
			{
				startCommand += $"Wait {waitDelay};";
			}

			// must call FINE 0,0 to allow "soft" CP movement, as this is by default 'off' in Epson RC5+ V7
			bool nonStop = cpMode == ContinuousPathMode.On
										&& (this.Robot.GetDefaultAllowedContinuousPathSetting() || filePointsCheckedForSafeBounds); // points assumed safe allow CP on non-stop moves

			startCommand += "CVMOVE " + filename + (nonStop ? ",FINE 0,0" : string.Empty) + ",NONE";

			if (dispenseMode == PathDispensingMode.StopDispensing || dispenseMode == PathDispensingMode.StartAndStopDispensing)
			{
				startCommand += ";";
				foreach (var channel in channels)
				{
					startCommand += "OP(" + channel.Channel + ",OFF);";
				}
			}

			// Uses the field directly rather than the property, so it throws when the clients are
			// stopped.
			var startMovingResponse = this._spelClient.SendSpelCommand(startCommand, true);
			if (!SpelClient.IsSpelErrorResponse(startMovingResponse))
				return;

			throw new RobotException(SpelClient.GetResponseError(startMovingResponse) + @"While performing a cvmove, with code:" + startCommand);
		}

		/// <summary>
		/// Add intermediate points to paths of two or three points so that a curve can be created.
		/// </summary>
		private List<SixAxisPoint> ExpandShortPath(IReadOnlyList<SixAxisPoint> points)
		{
			// Paths of 2 or 3 points are padded to 4, because a curve needs at least 3 points and
			// PreparePath rejects anything shorter.
			switch (points.Count)
			{
				case 2:
					{
						var direction = points[1].XYZ - points[0].XYZ;
						var length = direction.Length;
						// Two equal points give a zero or NaN length; the path shrinks to one
						// point, and PreparePath then rejects it.
						if (double.IsNaN(length) || length == 0d)
						{
							log.Warn("Path of two equal points, using the first point only.");
							return new List<SixAxisPoint> { points[0] };
						}

						direction /= length;
						var result = new List<SixAxisPoint> { points[0] };
						// Intermediate points at 30% and 60% of the segment keep the orientation
						// of the first point. Example: a 10 mm segment gains points at 3 mm and 6
						// mm.
						result.Add(new SixAxisPoint(points[0].XYZ + direction * (length * 0.3), points[0].UVW));
						result.Add(new SixAxisPoint(points[0].XYZ + direction * (length * 0.6), points[0].UVW));
						result.Add(points[1]);
						return result;
					}
				case 3:
					{
						var direction = points[1].XYZ - points[0].XYZ;
						var length = direction.Length;
						// Divides before the zero-length check, so equal first points give a NaN
						// direction; that direction is not used, because the check below repeats
						// the first point.
						direction /= length;
						var result = new List<SixAxisPoint> { points[0] };
						if (double.IsNaN(length) || length == 0d)
						{
							result.Add(new SixAxisPoint(points[0]));
							log.Warn("Path with two equal first points, repeating the first point.");
						}
						else
						{
							result.Add(new SixAxisPoint(points[0].XYZ + direction * (length * 0.5), points[0].UVW));
						}

						result.Add(points[1]);
						result.Add(points[2]);
						return result;
					}
				default:
					// Returns the input list itself when it is already a List, so the rounding in
					// PreparePath changes the caller's points in place.
					return points as List<SixAxisPoint> ?? points.ToList();
			}
		}

		/// <summary>
		/// Build a safe curve path from @PreparedPath
		/// </summary>
		/// <param name="originalPoints">IList of all Waypoints that need to be followed, doesn't have to be filtered</param>
		/// <param name="robotCurveRepeatability">Amount that the robot's CP_CLR needs to be set to</param>
		/// <param name="waitDelay"></param>
		/// <param name="earlyRetractLength"></param>
		/// <param name="isDispensing"></param>
		/// <param name="channels"></param>
		/// <param name="preparedPath"></param>
		/// <param name="preparedPathPointsValidForSafeBounds"></param>
		/// <returns></returns>
		public bool PreparePath(IReadOnlyList<SixAxisPoint> originalPoints,
																	double robotCurveRepeatability,
																	double waitDelay,
																	double earlyRetractLength,
																	bool isDispensing,
																	IEnumerable<OutputDigitalChannel> channels,
																	out PreparedPath preparedPath,
																	out bool preparedPathPointsValidForSafeBounds)
		{
			preparedPath = null;
			preparedPathPointsValidForSafeBounds = false;
			if (originalPoints == null)
			{
				log.Error($"Original points not defined for preparing path.");
				return false;
			}

			if (this._calibration.FeatureGates.EnableCurveDecimation)
			{
				log.Info($"Dispense sequence considering Original Point count: {originalPoints.Count} on {nameof(FeatureGateCalibration.EnableCurveDecimation)} calibration.");
				// Decimation runs before padding, so a path decimated below 3 points is padded
				// again by ExpandShortPath.
				originalPoints = CurveDecimation.Decimate(originalPoints.ToList(), this._calibration.FeatureGates.CurveDecimationThreshold);
				log.Info($"Dispense sequence moving forward with Decimated Point count: {originalPoints.Count} on {nameof(FeatureGateCalibration.EnableCurveDecimation)} calibration.");
			}

			var basePts = ExpandShortPath(originalPoints);
			if (basePts.Count < 3)
			{
				log.Error($"There should be at least {3} points to compute path. Result: {false}");
				return false;
			}

			// clean
			basePts[0].Round(3);

			var resolved = new List<ISpelPoint> { GetPoint(basePts[0], false, false, 1, Arm.Righty) };

			for (int i = 1; i < basePts.Count; i++)
			{
				var curr = basePts[i];
				var prev = basePts[i - 1];

				prev.Round(3);
				curr.Round(3);
				var distance = curr.Distance(prev);

				// Subdivides each leg so no two consecutive points are more than 2 mm apart: legs
				// over 4 mm advance prev by 2 mm per step, legs between 2 and 4 mm are split at
				// half their distance. Example: a 5 mm leg gives steps at 2, then 3.5 (half of the
				// remaining 3), then 4.25, and so on until the gap is 2 mm or less.
				while (distance > 2.0)
				{
					if (distance < 4.0)
					{
						var mult = curr.XYZ - prev.XYZ;
						mult /= mult.Length;
						mult *= distance / 2.0;

						var temp = mult + prev.XYZ;
						// prev is a SixAxisPoint taken from basePts, so moving its XYZ here also
						// changes the list entry; each added point is converted to a SPEL point at
						// once, before prev moves again.
						prev.XYZ = temp;
						prev.Round(3);
					}
					else
					{
						var mult = curr.XYZ - prev.XYZ;
						mult /= mult.Length;
						mult *= 2;

						var temp = mult + prev.XYZ;
						prev.XYZ = temp;
						prev.Round(3);
					}

					resolved.Add(GetPoint(prev, false, false, 1, Arm.Righty));
					distance = curr.Distance(prev);
				}

				// The final point of a leg is dropped when it lies closer than
				// robotCurveRepeatability to the last inserted point, so a leg shorter than that
				// value adds no point at all.
				if (distance >= robotCurveRepeatability)
				{
					resolved.Add(GetPoint(curr, false, false, 1, Arm.Righty));
				}
			}

			double accumulated = 0;
			var isCommandEndValidityCheck = false;
			ISpelPoint commandEndPoint = null;
			if (earlyRetractLength > 0)
			{
				// work backwards until the early retract length has been traveled
				for (int i = resolved.Count - 2; i >= 0; i--)
				{
					var prev = resolved[i].ToSixAxisPoint().XYZ;
					var curr = resolved[i + 1].ToSixAxisPoint().XYZ;

					var distance = prev.Distance(curr);
					accumulated += distance;
					if (accumulated >= earlyRetractLength)
					{
						commandEndPoint = resolved[i];
						break;
					}
				}

				// If the whole path is shorter than earlyRetractLength, no command end point is
				// marked and the curves are written without one.
				if (accumulated >= earlyRetractLength)
				{
					isCommandEndValidityCheck = true;
				}
				else
				{
					log.Debug($"Validation of : {accumulated} vs {earlyRetractLength}");
				}
			}

			var length = new double[resolved.Count];

			// Forward pass: for each interior point, 1 minus the length of (unit leg2 minus unit
			// leg1) is positive only when the turn is gentle, under 60 degrees. That value, scaled
			// by both leg lengths, is added to the previous score, so long straight runs build up
			// large scores and sharp corners reset the score to 0.
			if (resolved.Count > 2)
			{
				for (int i = 1; i < resolved.Count - 1; ++i)
				{
					var temp = resolved[i - 1].ToSixAxisPoint();
					var temp1 = resolved[i].ToSixAxisPoint();

					var leg1 = temp1.XYZ - temp.XYZ;
					var leg1Distance = leg1.Length;
					// Two equal consecutive points give a zero leg length, and the division then
					// yields NaN.
					leg1 /= leg1Distance;

					var temp2 = resolved[i + 1].ToSixAxisPoint().XYZ - temp1.XYZ;
					var leg2Distance = temp2.Length;
					var leg2 = temp2 / leg2Distance - leg1;

					var ratio = 1 - leg2.Length;
					if (ratio <= 0)
						length[i] = 0;
					else
					{
						ratio *= leg1Distance + leg2Distance;
						var len = length[i - 1] + ratio;

						length[i] = len;
					}
				}

				// Backward pass: computes the same score from the far end and keeps the smaller of
				// the two, so a point scores high only when it is far from a sharp corner on both
				// sides.
				for (int i = resolved.Count - 2; i > 0; --i)
				{
					var pivot = resolved[i + 1].ToSixAxisPoint();
					var end = resolved[i].ToSixAxisPoint();

					var leg1 = end.XYZ - pivot.XYZ;
					var leg1Mag = leg1.Length;
					leg1 /= leg1Mag;

					var temp2 = resolved[i - 1].ToSixAxisPoint().XYZ - end.XYZ;
					var leg2Mag = temp2.Length;
					var leg2 = temp2 / leg2Mag - leg1;

					var ratio = 1 - leg2.Length;
					if (ratio <= 0)
						length[i] = 0;
					else
					{
						ratio *= leg1Mag + leg2Mag;
						var len = length[i + 1] + ratio;
						// A corner already set to 0 in the forward pass is never raised here,
						// because only a smaller len replaces the stored value.
						if (len < length[i])
							length[i] = len;
					}
				}
			}

			// Check path's full points against the safe bounds before breaking it into chunks.
			foreach (var p in resolved)
			{
				var point = p.ToSixAxisPoint().XYZ;
				if (!PointValidForPrint(point))
				{
					log.Debug($"{point.X},{point.Y},{point.Z} not valid for print, not filling movement array.");
					return false;
				}
			}

			// Set only after every point passed, so a caller can rely on it to allow CP motion for
			// points checked against the safe bounds.
			preparedPathPointsValidForSafeBounds = true;

			// break down curves
			var chunks = new List<List<ISpelPoint>>();
			var headIndex = 0;

			// Splits the path into chunks of at most 200 points, the limit that Curve enforces per
			// file.
			while (headIndex < resolved.Count)
			{
				// target end point of the curve
				var targetTailIndex = headIndex + 200 - 1;

				if (targetTailIndex >= resolved.Count)
				{
					// final curve chunk
					chunks.Add(resolved.Skip(headIndex).Take(199).ToList());
					headIndex += 199;
				}
				else
				{
					// look back for the point with the largest length within the overlap
					var comparePower = length[targetTailIndex];
					var nextTailIndex = targetTailIndex;
					var overlapLimit = targetTailIndex - 100;

					for (int i = targetTailIndex - 1; i > overlapLimit; --i)
					{
						var temp = length[i];
						if (temp <= comparePower)
							continue;

						comparePower = temp;
						nextTailIndex = i;
					}

					// The tail point is excluded here and becomes the head of the next chunk.
					// Example: head 0 with the best tail at 150 gives points 0 to 149, and the
					// next chunk starts at 150.
					var curveSegmentSize = nextTailIndex - headIndex;
					chunks.Add(resolved.Skip(headIndex).Take(curveSegmentSize).ToList());
					headIndex += curveSegmentSize;
				}
			}

			// Prepends each chunk with the last point of the previous chunk, so consecutive curves
			// share an endpoint and the motion is continuous; a middle chunk can reach 200 points
			// with this added point.
			for (int i = 1; i < chunks.Count; i++)
			{
				var previousChunk = chunks[i - 1];
				chunks[i].Insert(0, previousChunk[previousChunk.Count - 1]);
			}

			// edge case first
			if (chunks.Last().Count < 3)
			{
				// A single chunk with fewer than 3 points cannot borrow from anywhere, so the path
				// is rejected and an empty PreparedPath is returned.
				if (chunks.Count <= 1)
				{
					log.Warn($"Too few chunks have count of: {chunks} and length: {chunks.Last().Count}");
					preparedPath = new PreparedPath(new IPreparedPathStep[] { });
					return false;
				}

				// we require a chunk with 3 points
				var neededPoints = 3 - chunks.Last().Count;
				var nextLastChunk = chunks[chunks.Count - 2];
				var shiftChunk = chunks.Last();
				for (int i = 0; i < neededPoints; i++)
				{
					// Moves the shared point back by one and prepends the new last point of the
					// previous chunk, so both chunks still share an endpoint in order.
					nextLastChunk.RemoveAt(nextLastChunk.Count - 1);
					var shiftPoint = nextLastChunk.Last();
					shiftChunk.Insert(0, shiftPoint);
				}
			}

			// find the chunk and position of the command end point
			var chunkCommandEndIndex = -1;
			var chunkIndexCommandEnd = -1;
			for (int i = 0; i < chunks.Count; i++)
			{
				var chunk = chunks[i];
				for (int j = 0; j < chunk.Count; j++)
				{
					// Matches by reference, because the command end point must be the same object
					// as the one stored in resolved, not just an equal position.
					if (ReferenceEquals(chunk[j], commandEndPoint))
					{
						chunkCommandEndIndex = i;
						chunkIndexCommandEnd = j;
						break;
					}
				}

				if (chunkCommandEndIndex >= 0)
				{
					break;
				}
			}

			// Can be -1 here when no early retraction was requested or when the shifting of points
			// moved the command end point.
			if (chunkIndexCommandEnd == -1)
			{
				log.Warn($"Didn't find marked command end in chunk array with count of: {chunks.Count}");
				isCommandEndValidityCheck = false;
			}

			// The first point of a chunk can be the joint point that it shares with the previous
			// chunk, so a command end there cannot be applied in this file.
			if (chunkIndexCommandEnd == 0)
			{
				// we cannot have the first point command end
				log.Warn($"Found index 0 of command end on chunk.");
				isCommandEndValidityCheck = false;
			}

			if (isCommandEndValidityCheck && chunkIndexCommandEnd == chunks[chunkCommandEndIndex].Count - 1)
			{
				// we cannot have the last point in the movement be the commandEnd
				log.Warn($"Found the end point as commandEnd, not expected.");
				isCommandEndValidityCheck = false;
			}

			var key = new CurveFilenameGenerator();
			var currentCommand = key.Next();

			var preparedPathSequence = new List<IPreparedPathStep>();

			// create curve files
			var channelsArray = channels.ToArray();
			for (int i = 0; i < chunks.Count; i++)
			{
				// Progress is reported as a percentage before each chunk is written. Example:
				// chunk index 1 of 4 gives 25.00%.
				double overallProgress = 100 * ((double)i / chunks.Count);
				StepDescription = $"Preparing path, please wait. Chunk {i + 1} of {chunks.Count}: {overallProgress:F2}%";

				var chunkArray = chunks[i].ToArray();
				double chunkLength = 0.0;
				for (int j = 1; j < chunkArray.Length; j++)
				{
					var pre = chunkArray[j - 1];
					var next = chunkArray[j];
					chunkLength += pre.ToSixAxisPoint().XYZ.Distance(next.ToSixAxisPoint().XYZ);
				}

				var isLastChunk = (i == chunks.Count - 1);
				if (i == chunkCommandEndIndex && isCommandEndValidityCheck)
				{
					log.Debug($"Command End index {chunkIndexCommandEnd}, handling chunk iteration {chunkCommandEndIndex} with {accumulated}");
					// Only the chunk holding a valid command end point gets the index and the
					// channels, so only that file turns the outputs off early.
					Curve(currentCommand, chunkArray, chunkIndexCommandEnd, channels);
				}
				else
				{
					Curve(currentCommand, chunkArray, null, null);
				}

				// The first chunk starts dispensing and carries the wait delay; when it is also
				// the last chunk it ends dispensing too and stops fully.
				if (i == 0)
				{
					preparedPathSequence.Add(new CurvePreparedPathStep(this, currentCommand, chunkLength, isLastChunk ? ContinuousPathMode.Off : ContinuousPathMode.On, waitDelay, isLastChunk ? PathDispensingMode.StartAndStopDispensing : PathDispensingMode.StartDispensing, channelsArray));
				}
				else if (isLastChunk && isDispensing)
				{
					preparedPathSequence.Add(new CurvePreparedPathStep(this, currentCommand, chunkLength, ContinuousPathMode.Off, 0.0, PathDispensingMode.StopDispensing, channelsArray));
				}
				else
				{
					preparedPathSequence.Add(new CurvePreparedPathStep(this, currentCommand, chunkLength, isLastChunk ? ContinuousPathMode.Off : ContinuousPathMode.On, 0.0, PathDispensingMode.None, null));
				}

				// Every chunk gets the next generated file name, so the files of one path never
				// overwrite each other.
				currentCommand = key.Next();
			}

			preparedPath = new PreparedPath(preparedPathSequence);
			return true;
		}

		/// <summary>
		/// To ensure that I move to a defined safe spot although I may have a path defined completely beyond the cage boundaries
		/// </summary>
		public bool PointValidForAllowedMovementSpace(Point3d point)
		{
			// allowed movement outside cage allows us to move beyond the bounds of the safeguard to a degree that the parameter set determines
			if (this._calibration.Gamepad.MovementAllowedOutsideCage && this.Robot.GetAllowedMovementOutsideCageSetting())
			{
				return true;
			}

			var cage = this.Robot.PhysicalProvider.Cage;
			var valid = cage.Contains(point);
			if (!valid)
			{
				var failureMessage = $"Point is outside of the bounds of the safeguard of {point.X},{point.Y},{point.Z}";
				failureMessage += $"{cage.Min.X}<= Bounds X <= {cage.Max.X},";
				failureMessage += $"{cage.Min.Y}<= Bounds Y <= {cage.Max.Y},{cage.Min.Z}<= Bounds Z <= {cage.Max.Z}";
				log.Warn(failureMessage);
			}

			return valid;
		}

		/// <summary>
		/// To ensure that the printed point lies on the stage.
		/// </summary>
		public bool PointValidForPrint(Point3d point)
		{
			if (this._calibration.PrintJob.PrintingAllowedOutsideStage)
			{
				return true;
			}

			var stage = this.Robot.PhysicalProvider.PrimaryStage;
			var valid = stage.Contains(point);
			if (!valid)
			{
				var failureMessage = $"Point is outside the stage of {point.X},{point.Y},{point.Z}";
				failureMessage += $", Bounds min {stage.Bounds.MinPoint.X},{stage.Bounds.MinPoint.Y},{stage.Bounds.MinPoint.Z}";
				failureMessage += $", Bounds max {stage.Bounds.MaxPoint.X},{stage.Bounds.MaxPoint.Y},{stage.Bounds.MaxPoint.Z}";
				log.Warn(failureMessage);
			}

			return valid;
		}

		/// <summary>
		/// gets or sets the machine
		/// </summary>
		public Robot Robot
		{
			get => this._machine;
			set => this._machine = value;
		}

		/// <summary>
		/// Access the current Epson Joint Arm Robot of this implementation's defined <see cref="Robot"/>.
		/// </summary>
		public EpsonJointedArmRobot EpsonJointedArmRobot => (EpsonJointedArmRobot)this.Robot;

		/// <summary>
		/// Get the SPEL Point command.
		/// </summary>
		/// <returns>
		/// The <see cref="ISpelPoint"/>.
		/// </returns>
		private ISpelPoint GetPoint(double x, double y, double z,
																double u, double v, double w,
																Arm arm, Elbow elbow, Wrist wrist,
																bool hasCommandendTracking, bool isHighFriction,
																int coordinateSpace)
		{
			var numberOfJoints = this.EpsonJointedArmRobot.NumberOfJoints;
			switch (numberOfJoints)
			{
				case 4:
					return new FourAxisSpelPoint(x, y, z, u, arm, coordinateSpace);
				case 6:
					return new SixAxisSpelPoint(x, y, z, u, v, w, arm, elbow, wrist, hasCommandendTracking, isHighFriction, coordinateSpace);
				default:
					throw new NotSupportedException($"Number of joints defined, {numberOfJoints} is not supported");
			}
		}

		/// <summary>
		/// Get the SPEL Point command.
		/// </summary>
		/// <returns>
		/// The <see cref="ISpelPoint"/>.
		/// </returns>
		private ISpelPoint GetPoint(SixAxisPoint pt, Arm arm, Elbow elbow, Wrist wrist, bool hasCommandendTracking, bool isHighFriction, int coordinateSpace)
		{
			return GetPoint(pt.XYZ.X, pt.XYZ.Y, pt.XYZ.Z,
								pt.UVW.U, pt.UVW.V, pt.UVW.W,
								arm, elbow, wrist, hasCommandendTracking, isHighFriction, coordinateSpace);
		}

		/// <summary>
		/// Get Point, Automating Wrist for the platform selected.
		/// </summary>
		/// <param name="pt"></param>
		/// <param name="hasCommandendTracking"></param>
		/// <param name="isHighFriction"></param>
		/// <param name="coordinateSpace"></param>
		/// <param name="arm"></param>
		/// <returns></returns>
		/// <exception cref="NotSupportedException"></exception>
		private ISpelPoint GetPoint(SixAxisPoint pt, bool hasCommandendTracking, bool isHighFriction, int coordinateSpace, Arm arm)
		{
			return GetPoint(pt.XYZ.X, pt.XYZ.Y, pt.XYZ.Z,
								pt.UVW.U, pt.UVW.V, pt.UVW.W,
								hasCommandendTracking, isHighFriction, coordinateSpace,
								arm);
		}

		/// <summary>
		/// Get Point, Automating Wrist for the platform selected.
		/// </summary>
		/// <param name="x"></param>
		/// <param name="y"></param>
		/// <param name="z"></param>
		/// <param name="u"></param>
		/// <param name="v"></param>
		/// <param name="w"></param>
		/// <param name="hasCommandendTracking"></param>
		/// <param name="isHighFriction"></param>
		/// <param name="coordinateSpace"></param>
		/// <param name="arm"></param>
		/// <returns></returns>
		/// <exception cref="NotSupportedException"></exception>
		private ISpelPoint GetPoint(double x, double y, double z,
																double u, double v, double w,
																bool hasCommandendTracking, bool isHighFriction, int coordinateSpace,
																Arm arm)
		{
			Wrist wrist;

			switch (this.EpsonJointedArmRobot.WristOrientationType)
			{
				case RobotWristOrientationType.NoWrist:
					wrist = Wrist.None;
					break;
				case RobotWristOrientationType.Flip:
					wrist = Wrist.Flipped;
					break;
				case RobotWristOrientationType.NoFlip:
					wrist = Wrist.NotFlipped;
					break;
				default:
					throw new NotSupportedException($"{this.EpsonJointedArmRobot.WristOrientationType} is not supported for approach. Add as needed.");
			}

			return GetPoint(x, y, z, u, v, w, arm, Elbow.Above, wrist, hasCommandendTracking, isHighFriction, coordinateSpace);
		}

		/// <summary>
		/// Get the SPEL offset for the number of joints of the robot.
		/// </summary>
		/// <param name="x"></param>
		/// <param name="y"></param>
		/// <param name="z"></param>
		/// <param name="u"></param>
		/// <param name="v"></param>
		/// <param name="w"></param>
		/// <param name="rx"></param>
		/// <param name="ry"></param>
		/// <param name="rz"></param>
		/// <param name="tlu"></param>
		/// <returns></returns>
		/// <exception cref="NotSupportedException"></exception>
		private ISpelOffset GetRelativeOffset(double x, double y, double z,
																				double u, double v, double w,
																				double rx, double ry, double rz, double tlu)
		{
			var numberOfJoints = this.EpsonJointedArmRobot.NumberOfJoints;
			switch (numberOfJoints)
			{
				case 4:
					return new FourAxisSpelOffset(x, y, z, u, rz, tlu);
				case 6:
					return new SixAxisSpelOffset(x, y, z, u, v, w, rx, ry, rz, tlu);
				default:
					throw new NotSupportedException($"Number of joints defined, {numberOfJoints} is not supported");
			}
		}

		/// <summary>
		/// Get local definition as 6Axis
		/// </summary>
		/// <param name="lcsNumber"></param>
		/// <returns></returns>
		/// <exception cref="ArgumentException"></exception>
		public SixAxisPoint GetLocalDef(int lcsNumber)
		{
			if (lcsNumber < 1 || lcsNumber > 15)
			{
				throw new ArgumentException($"{nameof(lcsNumber)} must be 1-15 for a local coordinate system number", nameof(lcsNumber));
			}

			var lcsDefinitionCommand = SpelClient.SendSpelCommand($"PRINT LOCAL_DEF({lcsNumber},DATUM)", false);
			if (SpelClient.IsSpelErrorResponse(lcsDefinitionCommand))
				throw new RobotException(SpelClient.GetResponseError(lcsDefinitionCommand));

			var match = this._lcsPattern.Match(lcsDefinitionCommand);

			return new SixAxisPoint(new Point3d(double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture), double.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture), double.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture)),    // 	position (x,y,z)
															new PointUVW(double.Parse(match.Groups[4].Value, CultureInfo.InvariantCulture), double.Parse(match.Groups[5].Value, CultureInfo.InvariantCulture), double.Parse(match.Groups[6].Value, CultureInfo.InvariantCulture)));              // 	orientation as (u,v,w)
		}

		/// <summary>
		/// Local to machine, using another description.
		/// </summary>
		/// <param name="lcsNumber"></param>
		/// <param name="origin"></param>
		/// <param name="xAxis"></param>
		/// <param name="yAxis"></param>
		/// <param name="useXAxisAlignment"></param>
		/// <exception cref="ArgumentException"></exception>
		/// <exception cref="ArgumentNullException"></exception>
		public void DefineLocalCoordinateSystem(int lcsNumber,
																						SixAxisPoint origin,
																						SixAxisPoint xAxis,
																						SixAxisPoint yAxis,
																						bool? useXAxisAlignment)
		{
			if (lcsNumber < 1 || lcsNumber > 15)
			{
				throw new ArgumentException($"{nameof(lcsNumber)} must be 1-15 for a local coordinate system number", nameof(lcsNumber));
			}

			if (origin == null)
			{
				throw new ArgumentNullException(nameof(origin));
			}

			if (xAxis == null)
			{
				throw new ArgumentNullException(nameof(xAxis));
			}

			if (yAxis == null)
			{
				throw new ArgumentNullException(nameof(yAxis));
			}

			string commandLcsInit;
			if (useXAxisAlignment == true)
			{
				commandLcsInit = $@"LOCAL {lcsNumber}!dist ORG({origin.XYZ.X:F},{origin.XYZ.Y:F},{origin.XYZ.Z:F}); dist X_AXIS({xAxis.XYZ.X:F},{xAxis.XYZ.Y:F},{xAxis.XYZ.Z:F}),Y_AXIS({yAxis.XYZ.X:F},{yAxis.XYZ.Y:F},{yAxis.XYZ.Z:F});!";
			}
			else if (useXAxisAlignment.HasValue)
			{
				commandLcsInit = $@"LOCAL {lcsNumber}!dist ORG({origin.XYZ.X:F},{origin.XYZ.Y:F},{origin.XYZ.Z:F}); dist X_AXIS({xAxis.XYZ.X:F},{xAxis.XYZ.Y:F},{xAxis.XYZ.Z:F})!";
			}
			else
			{
				commandLcsInit = $@"LOCAL {lcsNumber},ORG({origin.XYZ.X:F},{origin.XYZ.Y:F},{origin.XYZ.Z:F}),X_AXIS({xAxis.XYZ.X:F},{xAxis.XYZ.Y:F},{xAxis.XYZ.Z:F}),Y_AXIS({yAxis.XYZ.X:F},{yAxis.XYZ.Y:F},{yAxis.XYZ.Z:F})";
			}

			var localResponse = SpelClient.SendSpelCommand(commandLcsInit, false);

			if (SpelClient.IsSpelErrorResponse(localResponse))
				throw new RobotException(SpelClient.GetResponseError(localResponse));
		}

		/// <summary>
		/// Determine the alarm history and success history count.
		/// </summary>
		/// <returns>Call <see cref="StreamingHealthClient.GetHealth"/> from the clients in this machine</returns>
		public List<RobotHealth> GetHealth()
		{
			if (IsEmergencyStopped || IsSafetyOn || this._healthClient == null)
				return null;

			return this._healthClient.GetHealth();
		}

		/// <summary>
		/// Atom matching to determine an alarm is on before checking the internal history of robot keeping track of alarms.
		/// </summary>
		public bool IsHealthAlarmOn(int robotNumber, RobotPart partAlarm, int jointNumber)
		{
			string cmdPart;
			switch (partAlarm)
			{
				case RobotPart.Accel:
					cmdPart = "A";
					break;
				case RobotPart.MDev:
					cmdPart = "D";
					break;
				case RobotPart.Speed:
					cmdPart = "V";
					break;
				case RobotPart.IT:
					cmdPart = "I";
					break;
				case RobotPart.Posint:
					cmdPart = "P";
					break;
				default:
					throw new ArgumentOutOfRangeException(nameof(partAlarm), $"Value not handled {partAlarm}");
			}

			// The query is built from the robot number, the alarm letter and the joint.
			var alarmResponse = $"P{robotNumber}{cmdPart}{jointNumber}\r";
			var alarmStatus = this.SpelClient?.SendSpelCommand(alarmResponse, false);

			if (alarmStatus == null)
				return false;

			if (SpelClient.IsSpelErrorResponse(alarmStatus))
			{
				if (alarmStatus.Contains("SYNTAX ERROR") || alarmStatus.ToLowerInvariant().Contains("unrecognized sub-command"))
				{
					log.Warn($"Alarm status query not supported by this Epson robot controller environment (controller/firmware). Returning false for this health check.");
					return false;
				}
				else
				{
					var error = SpelClient.GetResponseError(alarmStatus);
					log.Error($"Alarm status query failed due to SPEL error. Message: " + error);
					return false;
				}
			}

			var alarmValueString = this._dateRegex.Match(alarmStatus).Groups[1].Value;
			if (!int.TryParse(alarmValueString, out var alarmValue))
			{
				log.Error($"Ill-formed health history response in Spel Alarm Status Command Response " + alarmStatus);
				return false;
			}

			// Only a value of 0 counts as the alarm being on.
			return alarmValue >= 0 && alarmValue < 1;
		}

		/// <summary>
		/// Clear the peak torque values.
		/// </summary>
		public void PeakTorqueClear()
		{
			log.Info($"Command to clear all torque values");
			var peakTorqueClearResponse = this.SpelClient.SendSpelCommand("PEAK_TRQ 1", false);
			if (SpelClient.IsSpelErrorResponse(peakTorqueClearResponse))
				throw new RobotException(SpelClient.GetResponseError(peakTorqueClearResponse));
		}

		/// <summary>
		/// Get the IO register value for peak torques.
		/// </summary>
		/// <returns></returns>
		public double[] PeakTorque()
		{
			var peakTorqueGetResponse = this.SpelClient.SendSpelCommand("peak_trq 0", false);
			if (SpelClient.IsSpelErrorResponse(peakTorqueGetResponse))
				throw new RobotException(SpelClient.GetResponseError(peakTorqueGetResponse));

			return Regex.Matches(peakTorqueGetResponse, @"([-]?[0-9]+[.]?[0-9]*)").Cast<Match>().Select(m => m.Value).Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
		}

		/// <summary>
		/// Consistency check for handling the state of monitoring.
		/// </summary>
		private void ConsistencyCheck()
		{
			// A connection during an emergency stop is Stopped; any loss of connection is
			// ErrorOccurred.
			if (this._isConnected)
			{
				// not allowed to move
				if (IsEmergencyStopped)
				{
					PrintState = PrintStates.Estop;
					return;
				}

				PrintState = PrintStates.Ready;
				return;
			}

			// consistency error
			PrintState = PrintStates.Error;
		}
	}
}

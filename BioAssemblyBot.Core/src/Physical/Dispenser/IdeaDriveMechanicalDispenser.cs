namespace BioAssemblyBot.Core.Physical.Dispenser
{
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Threading;
  using System.Threading.Tasks;
  using Calbetor.Hardware.MotorController.Devices.HaydonKerk.Commands;
  using Calbetor.Hardware.MotorController.Devices.HaydonKerk.Models;
  using BioAssemblyBot.Core.Calibration;
  using BioAssemblyBot.Core.Calibration.Gpio;
  using BioAssemblyBot.Core.Provider;
  using log4net;

  /// <summary>
  /// Class for IDEA Drive mechanical dispenser.
  /// </summary>
  public sealed partial class IdeaDriveMechanicalDispenser : IDispenserProvider
  {
    #region Members

    /// <summary>
    /// Gets or sets a value indicating whether the Dispenser is in test mode.
    /// </summary>
    public bool IsTestModeEnabled { get; set; }

    /// <summary>
    /// Logger.
    /// </summary>
    private static readonly ILog Logger =
      LogManager.GetLogger(typeof(IdeaDriveMechanicalDispenser));

    /// <summary>
    /// Minimum pressure.
    /// </summary>
    private readonly double minimumPressure;

    /// <summary>
    /// Maximum pressure.
    /// </summary>
    private readonly double maximumPressure;

    /// <summary>
    /// Pressure settings.
    /// Array is to maintain consistency with EFD interface.
    /// </summary>
    private readonly double[] _pressureSettings = new double[1];

    /// <summary>
    /// Lock for IDEA Stepper controller.
    /// </summary>
    private readonly object _ideaLock = new();

    /// <summary>
    /// Lock for console operations.
    /// </summary>
    private readonly object _consoleLock = new();

    /// <summary>
    /// Custom calibration.
    /// </summary>
    private readonly AmbientMechanicalDispenseCustomCalibration config;

    /// <summary>
    /// Acm4826X.
    /// </summary>
    private readonly Acm4826X _acm4826X;

    /// <summary>
    /// Output digital channel.
    /// </summary>
    private readonly OutputDigitalChannel outputChannel;

    /// <summary>
    /// Robot provider.
    /// </summary>
    private readonly IRobotProvider robotProvider;

    /// <summary>
    /// Physical provider.
    /// </summary>
    private IPhysicalProvider physicalProvider;

    /// <summary>
    /// Gets the dispenser state.
    /// </summary>
    private DispenserState dispenserState;

    /// <summary>
    /// Tool to be used in next dispense event.
    /// </summary>
    private ToolType toolToBeUsed;

    #endregion

    #region Events

    // NOTE: We should only use BeginInvoke() when firing events. Delegates must be retrieved and checked for null at time of event firing.

    /// <summary>
    /// Event that occurs when pressure changes.
    /// </summary>
    public event EventHandler<DispenserEventArgs> PressureChanged;

    /// <summary>
    /// Event that occurs when dispenser state changes.
    /// </summary>
    public event EventHandler<DispenserEventArgs> StateChanged;

    #endregion

    #region Constructors

    /// <summary>
    /// Initializes a new instance of the <see cref="IdeaDriveMechanicalDispenser" /> class.
    /// </summary>
    /// <param name="config">The calibration manager.</param>
    /// <param name="minPressure">The minimum pressure.</param>
    /// <param name="maxPressure">The maximum pressure.</param>
    /// <param name="robot">The robot provider.</param>
    /// <param name="channel">The dispense channel.</param>
    public IdeaDriveMechanicalDispenser(
      AmbientMechanicalDispenseCustomCalibration config,
      double minPressure,
      double maxPressure,
      IRobotProvider robot,
      OutputDigitalChannel channel)
    {
      // All three dependencies are required; a null for any of them throws before any hardware
      // object is created.
      this.config = config ?? throw new ArgumentNullException(nameof(config));
      this.outputChannel = channel ?? throw new ArgumentNullException(nameof(channel));
      robotProvider = robot ?? throw new ArgumentNullException(nameof(robot));

      this.minimumPressure = minPressure;
      this.maximumPressure = maxPressure;

      // Pressures must satisfy 0 <= minimum < maximum. Equal bounds are rejected because clamping
      // in SetPressureAsync would then collapse every request to one value.
      if (MinimumPressure < 0)
        throw new ArgumentException("Minimum pressure cannot be negative.", nameof(minPressure));
      if (MaximumPressure <= minPressure)
        throw new ArgumentException("Maximum pressure cannot be less than or equal to the minimum pressure.", nameof(maxPressure));

      // The controller object is only constructed here. The device is opened later by
      // RecoverDispenserAfterError, which StartCommunicationThread starts.
      _acm4826X = new Acm4826X(config.UsbDeviceVendorId, config.UsbDeviceProductId)
      {
        CommandTimeout = this.config.CommandResponseTimeout,
        SendDelay = this.config.SendLineDelay,
      };
    }

    #endregion

    #region Properties

    /// <summary>
    /// Gets the maximum allowable dispensing pressure.
    /// </summary>
    public double MaximumPressure => maximumPressure;

    /// <summary>
    /// Gets the minimum allowable dispensing pressure.
    /// </summary>
    public double MinimumPressure => minimumPressure;

    /// <summary>
    /// Gets the number of delivery tubes.
    /// </summary>
    public int AirLineCount => 1;

    /// <summary>
    /// Gets the list of cached string pressure settings.
    /// </summary>
    public IEnumerable<double> PressureSettings => _pressureSettings;

    /// <summary>
    /// Gets the current dispenser state.
    /// </summary>
    public DispenserState DispenserState => IsTestModeEnabled ? DispenserState.Good : dispenserState;


    /// <summary>
    /// Sets the state of the dispenser and fires <see cref="StateChanged"/> event.
    /// </summary>
    private void SetState(DispenserState state)
    {
      // The event fires only on a real transition, so repeated Good or Error reports from recovery
      // or failed commands do not flood subscribers.
      if (dispenserState != state)
      {
        dispenserState = state;
        Utilities.HandleBeginInvoke(StateChanged, new DispenserEventArgs(_pressureSettings, _pressureSettings, MaximumPressure, MinimumPressure, dispenserState, new[] { outputChannel }));
      }
    }

    /// <summary>
    /// Gets the output channels.
    /// </summary>
    public IEnumerable<OutputDigitalChannel> OutputChannels => new[] { outputChannel };

    /// <summary>
    /// Gets log of <see cref="DispenserState"/> and pressures.
    /// </summary>
    public PressureMonitoringLogEntry[,] PressureMonitoringLog => new PressureMonitoringLogEntry[0, 0];

    #endregion

    #region Methods

    /// <summary>
    /// Starts communication thread.
    /// </summary>
    /// <param name="physicalProvider">The physical provider.</param>
    public void StartCommunicationThread(IPhysicalProvider physicalProvider)
    {
      Logger.Debug("Entered");
      // The tool-change handler must be attached before the device is opened, so a tool change
      // during startup still triggers UpdatePressure.
      this.physicalProvider = physicalProvider ?? throw new ArgumentNullException(nameof(physicalProvider));
      this.physicalProvider.RobotToolChanged += Hardware_RobotToolChanged;

      if (IsTestModeEnabled)
      {
        SetState(DispenserState.Good);
      }
      else
      {
        // Opening the device can retry forever, so it runs in the background. Until it succeeds,
        // the state stays at its previous value, not Good.
        Task.Run(RecoverDispenserAfterError);
      }
    }

    /// <summary>
    /// Handles the RobotToolChanged event of the Hardware control.
    /// </summary>
    private void Hardware_RobotToolChanged(object sender, RobotToolIdentifiedEventArgs e)
    {
      // The handler returns immediately. The pressure update then waits on _consoleLock, so it
      // runs in order with SetPressureAsync and other updates.
      Task.Run(UpdatePressure);
    }

    /// <summary>
    /// Sets the pressure in pounds per square inch for a dispenser.
    /// </summary>
    /// <param name="pressure">The pressure in psi.</param>
    /// <param name="dispenserIndex">Dispenser index.</param>
    public Task<bool> SetPressureAsync(double pressure, int dispenserIndex)
    {
      if (dispenserIndex != 0)
        throw new ArgumentException($"Invalid dispenser index: {dispenserIndex}.", nameof(dispenserIndex));

      return Task.Run(() =>
      {
        lock (_consoleLock)
        {
          // If the tool is the same one already prepared and the pressure is unchanged, nothing
          // is sent and the call still reports true.
          var toolType = this.physicalProvider.Robot.CurrentTool(false)?.ToolType;
          if (toolType == toolToBeUsed && pressure == _pressureSettings[dispenserIndex])
            return true;

          // Clamp into [MinimumPressure, MaximumPressure]. For example, with bounds 5 and 40, a
          // request of 50 becomes 40 and a request of 2 becomes 5.
          pressure = Math.Max(MinimumPressure, pressure);
          pressure = Math.Min(MaximumPressure, pressure);
          _pressureSettings[dispenserIndex] = pressure;

          // Only the mechanical dispense tool takes the new rate without restarting the program.
          // For the aspirate tools the dispense program is also re-run.
          if (toolType == ToolType.AmbientMechanicalDispenseCustom)
          {
            Logger.Info($"Setting pressure to [{pressure}] on [{dispenserIndex}].");
            try
            {
              // A running program is aborted first, so the new parameters are not written while
              // the motor is moving.
              RunCommand(new IdeaCommandAbort());
              ApplyPressure(pressure);
            }
            catch (Exception e)
            {
              // Failures are only logged and the task still returns true. RunCommand has already
              // set the Error state and started recovery.
              Logger.Error($"Exception in {nameof(SetPressureAsync)}", e);
            }
          }
          else if (toolType is ToolType.AmbientAspirateHighResolution or ToolType.AmbientAspirateLowResolution)
          {
            Logger.Info("Resetting home position.");
            try
            {
              RunCommand(new IdeaCommandAbort());
              ApplyPressure(pressure);
              RunCommand(new IdeaCommandExecuteProgram(config.DispenseProgramName));
            }
            catch (Exception e)
            {
              Logger.Error($"Exception in {nameof(SetPressureAsync)}", e);
            }
          }

          // Record the tool even after a failed command, so the next call with the same tool and
          // pressure is skipped. A null tool is stored as the enum default.
          toolToBeUsed = toolType ?? default;

          return true;
        }
      });
    }

    /// <summary>
    /// Sets the mechanical dispensing parameters asynchronously.
    /// </summary>
    /// <param name="extendLength">The extend length.</param>
    /// <param name="extendRate">The extend rate.</param>
    /// <param name="dispenseRate">The dispense rate.</param>
    /// <param name="retractLength">The retract length.</param>
    /// <param name="retractRate">The retract rate.</param>
    public Task SetMechanicalDispensingParametersAsync(double extendLength, double extendRate, double dispenseRate, double retractLength, double retractRate)
    {
      return Task.Run(() => SetMechanicalDispensingParameters(extendLength, extendRate, dispenseRate, retractLength, retractRate));
    }

    /// <summary>
    /// Gets the current pressure (in psi) for a given dispenser.
    /// </summary>
    /// <param name="dispenserIndex">Dispenser index.</param>
    /// <returns>Current pressure of dispenser in psi.</returns>
    public Task<double> GetPressureAsync(int dispenserIndex)
    {
      if (dispenserIndex != 0)
        throw new ArgumentException($"Invalid dispenser index: {dispenserIndex}.", nameof(dispenserIndex));

      // This returns the cached setpoint, not a value read from the hardware. It is zero until a
      // pressure has been set.
      return Task.FromResult(_pressureSettings[dispenserIndex]);
    }

    /// <summary>
    /// Dispenses.
    /// </summary>
    /// <param name="dispenserIndex">Dispenser index.</param>
    public async Task DispenseAsync(int dispenserIndex)
    {
      if (dispenserIndex != 0)
        throw new ArgumentException($"Invalid dispenser index: {dispenserIndex}.", nameof(dispenserIndex));

      // Dispensing is switched only through the robot's digital output. The motor controller is
      // not contacted here.
      if (!await this.robotProvider.SetOutputAsync(outputChannel.Channel, true))
        throw new InvalidOperationException($"Signal set for pin [{outputChannel.Channel}] returned False.");
    }

    /// <summary>
    /// Stop dispensing.
    /// </summary>
    /// <param name="dispenserIndex">Dispenser index.</param>
    public async Task StopDispensingAsync(int dispenserIndex)
    {
      if (dispenserIndex != 0)
        throw new ArgumentException($"Invalid dispenser index: {dispenserIndex}.", nameof(dispenserIndex));

      if (!await this.robotProvider.SetOutputAsync(outputChannel.Channel, false))
      {
        var message = $"Signal set for pin [{outputChannel.Channel}] returned False.";
        Logger.Error(message);
        throw new InvalidOperationException(message);
      }
    }

    /// <summary>
    /// Resets the pressures for all dispensers asynchronously.
    /// </summary>
    public Task ResetPressureAsync()
    {
      // Resetting is refused unless the device last reported Good, so no commands are queued while
      // recovery holds the controller lock.
      if (dispenserState != DispenserState.Good)
      {
        Logger.Warn($"Unable to reset dispenser - dispenser state [{dispenserState}].");
        return Task.CompletedTask;
      }
      return Task.Run(ResetPressureToZero);
    }

    /// <summary>
    /// Resets the pressures for all dispensers asynchronously.
    /// </summary>
    public async Task ResetAsync()
    {
      await ResetPressureAsync();
    }

    /// <summary>
    /// Updates test, code and stream air pressures.
    /// </summary>
    private void UpdatePressure()
    {
      lock (_consoleLock)
      {
        // This uses CurrentTool(true), while SetPressureAsync uses CurrentTool(false); the two
        // paths query the tool differently.
        var toolType = this.physicalProvider.Robot.CurrentTool(true)?.ToolType;

        if (toolType == toolToBeUsed)
          return;

        // Leaving the mechanical tool only needs the running program stopped. Every other change
        // re-applies the cached pressure and restarts the program.
        if (toolType != ToolType.AmbientMechanicalDispenseCustom && toolToBeUsed == ToolType.AmbientMechanicalDispenseCustom)
        {
          // call abort dispense
          Logger.Info("Tool changed from valve to non-valve, performing abort.");
          try
          {
            RunCommand(new IdeaCommandAbort());
          }
          catch (Exception e)
          {
            Logger.Error("Exception in Abort()", e);
          }
        }
        else
        {
          // re zero the position as we are backing up for non-valve tools
          Logger.Info("Performing pressure relief & dispense program.");

          try
          {
            // Abort any program in process
            RunCommand(new IdeaCommandAbort());

            // Back out pressure (retraction)
            ApplyPressure(_pressureSettings[0]);

            RunCommand(new IdeaCommandExecuteProgram(config.DispenseProgramName));
          }
          catch (Exception e)
          {
            Logger.Error("Exception in Abort()", e);
          }
        }

        // Update the recorded tool last, so a failure above still moves the tracking to the new
        // tool.
        toolToBeUsed = toolType ?? default;
      }
    }

    /// <summary>
    /// Runs an IDEA command.
    /// </summary>
    /// <param name="cmd">Command to run.</param>
    /// <typeparam name="T">Type of returned object.</typeparam>
    /// <returns>Return value of command.</returns>
    private T RunCommand<T>(IdeaCommand cmd)
    {
      try
      {
        // Every controller command is serialized on _ideaLock. Recovery holds the same lock, so
        // commands issued during a reconnect wait until it finishes.
        lock (_ideaLock)
        {
          // In test mode the command is only logged and default(T) is returned; no hardware is
          // touched.
          if (IsTestModeEnabled)
            Logger.Info($"Executing command: {string.Join(" ", cmd.Command)}");
          else
            return _acm4826X.SendCommand<T>(cmd);

          return default;
        }
      }
      catch
      {
        // Any failure marks the dispenser as in error and starts a reconnect in the background.
        // The exception is then rethrown so callers can log it. Recovery cannot begin until this
        // thread leaves _ideaLock, which has already happened by the time the catch block runs.
        SetState(DispenserState.Error);
        Task.Run(RecoverDispenserAfterError);
        throw;
      }
    }

    /// <summary>
    /// Runs an IDEA command that has no return value.
    /// </summary>
    /// <param name="cmd">Command to run.</param>
    private void RunCommand(IdeaCommand cmd) => RunCommand<IdeaVoidResponse>(cmd);

    /// <summary>
    /// Stores the dispense program for the given lengths (steps) and rates (steps per second) on the
    /// drive, in the pages from DispenseProgramStartLocation on.
    /// </summary>
    private void SetMechanicalDispensingParameters(double extendLength, double extendRate, double dispenseRate, double retractLength, double retractRate)
    {
      var program = BuildDispenseProgram(
        extendDistance: (long)extendLength,
        extendRate: (int)extendRate,
        retractRate: (int)dispenseRate,
        retractDistance: (long)retractLength,
        returnRate: (int)retractRate);
      var pages = (byte)Math.Max(1, (program.Sum(command => command.Length) + Acm4826X.PageLength - 1) / Acm4826X.PageLength);
      RunCommand(new IdeaCommandProgram(config.DispenseProgramName, program, config.DispenseProgramStartLocation, pages));
    }

    /// <summary>
    /// Runs an IDEA program.
    /// </summary>
    /// <param name="programName">Program name.</param>
    public void ExecuteProgram(string programName)
    {
      RunCommand(new IdeaCommandAbort());
      RunCommand(new IdeaCommandExecuteProgram(programName));
    }

    /// <summary>
    /// Jogs the plunger up a defined number of steps (i.e. backup).
    /// </summary>
    /// <param name="steps">Number of steps to move.</param>
    public void JogPlungerUp(long steps)
    {
      RunCommand(new IdeaCommandAbort());
      // Positive steps move the plunger up; JogPlungerDown sends the negated count. Start and end
      // speeds are scalars of the retract rate, truncated. For example, a scalar of 0.25 and a
      // rate of 1000 give 250.
      RunCommand(new IdeaCommandIndex(
        distance: steps,
        runSpeed: config.DefaultRetractRate,
        startSpeed: (int)(config.StartSpeedScalar * config.DefaultRetractRate),
        endSpeed: (int)(config.EndSpeedScalar * config.DefaultRetractRate),
        accelRate: config.AccelerationRate,
        decelRate: config.DecelerationRate,
        runCurrent: config.RunCurrent,
        holdCurrent: config.HoldCurrent,
        accelCurrent: config.AccelerationCurrent,
        decelCurrent: config.DecelerationCurrent,
        delay: config.Delay,
        stepMode: config.StepMode));
    }

    /// <summary>
    /// Jogs the plunger down a defined number of steps.
    /// </summary>
    /// <param name="steps">Number of steps to move.</param>
    public void JogPlungerDown(long steps)
    {
      RunCommand(new IdeaCommandAbort());
      RunCommand(new IdeaCommandIndex(
        distance: -steps,
        runSpeed: config.DefaultExtendRate,
        startSpeed: (int)(config.StartSpeedScalar * config.DefaultExtendRate),
        endSpeed: (int)(config.EndSpeedScalar * config.DefaultExtendRate),
        accelRate: config.AccelerationRate,
        decelRate: config.DecelerationRate,
        runCurrent: config.RunCurrent,
        holdCurrent: config.HoldCurrent,
        accelCurrent: config.AccelerationCurrent,
        decelCurrent: config.DecelerationCurrent,
        delay: config.Delay,
        stepMode: config.StepMode));
    }

    /// <summary>
    /// Continually open/close device connection until successful.
    /// </summary>
    private void RecoverDispenserAfterError()
    {
      // The loop has no attempt limit. It holds _ideaLock for its whole duration, so all
      // RunCommand calls block until a reopen succeeds.
      if (IsTestModeEnabled)
        return;

      lock (_ideaLock)
      {
        Logger.Info("Attempting to reopen the device.");
        while (true)
        {
          // Waiting one second before each attempt, including the first, gives the USB device time
          // to settle between close and open.
          Thread.Sleep(TimeSpan.FromSeconds(1));
          try
          {
            // Shutdown failures are expected when the link is already broken, so they are only
            // logged and opening is still attempted.
            _acm4826X.Shutdown();
          }
          catch (Exception e)
          {
            Logger.Error("Exception in Close()", e);
          }

          try
          {
            _acm4826X.Initialize();
            SetState(DispenserState.Good);
            return;
          }
          catch (Exception e)
          {
            Logger.Error("Exception in Open()", e);
          }
        }
      }
    }

    /// <summary>
    /// Applies the pressure as a mechanical dispense rate.
    /// </summary>
    /// <param name="pressure">Acceptable range being MinimumPressure - MaximumPressure.</param>
    private void ApplyPressure(double pressure)
    {
      // Pressure is converted to a step rate and truncated toward zero. For example, 12.5 psi with
      // a scalar of 10 gives 125, and 0.09 psi gives 0. Zero is what ResetPressureToZero relies
      // on.
      var calculatedPressureSteps = (int)(pressure * config.PressureToStepRateScalar);

      SetMechanicalDispensingParameters(
        extendLength: config.DefaultExtendLength,
        extendRate: config.DefaultExtendRate,
        dispenseRate: calculatedPressureSteps,
        retractLength: config.DefaultRetractLength,
        retractRate: config.DefaultRetractRate);
    }

    /// <summary>
    /// Builds the IDEA dispense program.
    /// </summary>
    private IList<IdeaCommand> BuildDispenseProgram(
      long extendDistance,
      int extendRate,
      int retractRate,
      long retractDistance,
      int returnRate)
    {
      var program = new List<IdeaCommand>
      {
        new IdeaCommandDeviceName(config.DeviceName),
      };

      var cycleLoop1Label = new IdeaCommandLabel("spinWaitLimitHigh");
      program.Add(cycleLoop1Label);

      // Program addresses are offset by 1024 per program slot counted from 1. For example, a start
      // location of 3 gives a base of 2048, which is added to each label's offset within the
      // program.
      var cycleLoop1Position = (config.DispenseProgramStartLocation - 1) * 1024;

      var gotoifLimitHigh1 = new IdeaCommandGotoIf(
        cycleLoop1Position + IdeaCommandProgram.AddressOf(cycleLoop1Label, program),
        new[] { IdeaIoCondition.Limit5V });
      program.Add(gotoifLimitHigh1);

      // The first interrupt configuration and the Limit2 jump below are placeholders with
      // destination 0. They are replaced in place once the later labels' addresses are known.
      program.Add(new IdeaCommandConfigureInputInterrupts());
      var returnInterrupt = new IdeaInputInterrupt()
      {
        Destination = 0,
        Kind = IdeaInputInterruptKind.FallingOrRisingEdge,
        Priority = 0,
      };

      var logInterrupt = new IdeaInputInterrupt()
      {
        Destination = 0,
        Kind = IdeaInputInterruptKind.FallingOrRisingEdge,
        Priority = 1,
      };

      var interruptConfigCommand = new IdeaCommandConfigureInputInterrupts(
        input2: returnInterrupt,
        input3: logInterrupt);
      program.Add(interruptConfigCommand);

      // This is a placeholder. It is overwritten further down with a jump to spinWaitLimitHigh2
      // and must keep its position in the list.
      var gotoifLimitLow = new IdeaCommandGotoIf(destination: 0, new[] { IdeaIoCondition.Limit2 });
      program.Add(gotoifLimitLow);

      // Distances and rates are in full steps and are multiplied by StepMode for microstepping.
      // For example, an extend of 100 at StepMode 8 becomes -800 microsteps, a downward move.
      program.Add(new IdeaCommandIndex(
        distance: -extendDistance * config.StepMode,
        runSpeed: extendRate * config.StepMode,
        startSpeed: (int)(extendRate * config.StartSpeedScalar * config.StepMode),
        endSpeed: (int)(extendRate * config.EndSpeedScalar * config.StepMode),
        accelRate: config.AccelerationRate * config.StepMode,
        decelRate: config.DecelerationRate * config.StepMode,
        runCurrent: config.RunCurrent,
        holdCurrent: config.HoldCurrent,
        accelCurrent: config.AccelerationCurrent,
        decelCurrent: config.DecelerationCurrent,
        delay: config.Delay,
        stepMode: config.StepMode));

      program.Add(new IdeaCommandWaitForMove());

      program.Add(new IdeaCommandGoAtSpeed(
        runSpeed: -retractRate * config.StepMode,
        startSpeed: (int)(retractRate * config.StartSpeedScalar * config.StepMode),
        endSpeed: (int)(retractRate * config.EndSpeedScalar * config.StepMode),
        accelRate: config.AccelerationRate * config.StepMode,
        decelRate: config.DecelerationRate * config.StepMode,
        runCurrent: config.RunCurrent,
        holdCurrent: config.HoldCurrent,
        accelCurrent: config.AccelerationCurrent,
        decelCurrent: config.DecelerationCurrent,
        delay: config.Delay,
        stepMode: config.StepMode));

      program.Add(new IdeaCommandWaitForMove());

      program.Add(new IdeaCommandReturnTo(
        cycleLoop1Position + IdeaCommandProgram.AddressOf(cycleLoop1Label, program)));

      var spinWaitLimitLowLabel = new IdeaCommandLabel("spinWaitLimitLow");
      program.Add(spinWaitLimitLowLabel);
      program.Add(new IdeaCommandIndex(
        distance: retractDistance * config.StepMode,
        runSpeed: returnRate * config.StepMode,
        startSpeed: (int)(returnRate * config.StartSpeedScalar * config.StepMode),
        endSpeed: (int)(returnRate * config.EndSpeedScalar * config.StepMode),
        accelRate: config.AccelerationRate * config.StepMode,
        decelRate: config.DecelerationRate * config.StepMode,
        runCurrent: config.RunCurrent,
        holdCurrent: config.HoldCurrent,
        accelCurrent: config.AccelerationCurrent,
        decelCurrent: config.DecelerationCurrent,
        delay: config.Delay,
        stepMode: config.StepMode));

      program.Add(new IdeaCommandWaitForMove());

      program.Add(new IdeaCommandReturnTo(
        cycleLoop1Position + IdeaCommandProgram.AddressOf(cycleLoop1Label, program)));

      // Unlike the moves above, the stop speeds are not multiplied by StepMode.
      var waitForStop = new IdeaCommandStop(
          endSpeed: (int)(retractRate * config.EndSpeedScalar),
          decelRate: config.DecelerationRate,
        runCurrent: config.RunCurrent,
        holdCurrent: config.HoldCurrent,
        decelCurrent: config.DecelerationCurrent,
        delay: config.Delay,
        stepMode: config.StepMode);

      // This base has the same value as cycleLoop1Position and is computed separately for the
      // second label.
      var cycleLoop2Position = (config.DispenseProgramStartLocation - 1) * 1024;
      var spinWaitLimitHigh2Label = new IdeaCommandLabel("spinWaitLimitHigh2");
      program.Add(spinWaitLimitHigh2Label);

      program.Add(waitForStop);
      // Patch the placeholder now that spinWaitLimitHigh2 has an address. It is replaced by index
      // so the order of commands, and with it every computed address, is preserved.
      program[program.IndexOf(gotoifLimitLow)] = new IdeaCommandGotoIf(
        destination: cycleLoop2Position + IdeaCommandProgram.AddressOf(spinWaitLimitHigh2Label, program),
        conditions: new[] { IdeaIoCondition.Limit2 });

      var cl2 = program;
      var returnIndex = cl2.IndexOf(interruptConfigCommand);
      // The real interrupts: priority 0 jumps to spinWaitLimitHigh2 (the stop), and priority 1
      // jumps to spinWaitLimitLow (the return move).
      var newReturnInterrupt = new IdeaInputInterrupt()
      {
        Destination = cycleLoop2Position + IdeaCommandProgram.AddressOf(spinWaitLimitHigh2Label, program),
        Kind = IdeaInputInterruptKind.FallingOrRisingEdge,
        Priority = 0,
      };

      var newLogInterrupt = new IdeaInputInterrupt()
      {
        Destination = cycleLoop2Position + IdeaCommandProgram.AddressOf(spinWaitLimitLowLabel, program),
        Kind = IdeaInputInterruptKind.FallingOrRisingEdge,
        Priority = 1,
      };

      cl2[returnIndex] = new IdeaCommandConfigureInputInterrupts(
        input2: newReturnInterrupt,
        input3: newLogInterrupt);

      return program;
    }


    /// <summary>
    /// Sets next dispense duration for non-mechanical dispensers.
    /// </summary>
    /// <param name="dispenseDurationMilliseconds">Next dispense duration in milliseconds.</param>
    public void SetNextDispenseDuration(double dispenseDurationMilliseconds)
    {
    }

    /// <summary>
    /// Resets dispenser pressures to 0.
    /// </summary>
    private void ResetPressureToZero()
    {
      // Order matters here: abort, then write a zero dispense rate, then clear the cached value.
      // An exception at any step leaves the cache unchanged and skips the event.
      try
      {
        // Abort dispense
        RunCommand(new IdeaCommandAbort());

        // Mechanically relieve dispenser pressure
        ApplyPressure(0);

        // Manually set pressure to 0
        _pressureSettings[0] = 0;

        // Because we execute reset in response to pressure changes, we must call check physical tool here
        var toolType = this.physicalProvider.Robot.CurrentTool(true)?.ToolType;
        // The tool is read fresh here because this runs after pressure changes, when the recorded
        // tool may be out of date.
        if (toolType == ToolType.AmbientMechanicalDispenseCustom)
        {
          // Run start program only if using mechanical dispense tool.  NOTE: This will cause cap closedown for other tool types, which is undesirable.
          RunCommand(new IdeaCommandExecuteProgram(config.DispenseProgramName));
        }
        // The event reports the current dispenser state together with the zeroed setting.
        Utilities.HandleBeginInvoke(PressureChanged, new DispenserEventArgs(_pressureSettings, _pressureSettings, MaximumPressure, MinimumPressure, dispenserState, new[] { outputChannel }));
      }
      catch (Exception e)
      {
        Logger.Error($"Exception in {nameof(ResetPressureAsync)} task.", e);
      }
    }

    #endregion
  }
}

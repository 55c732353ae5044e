/*
 * Drives a two-line pneumatic dispenser. Each line's pressure regulator is reached through its own
 * network client, and the dispense valves and reset line are switched through robot digital
 * outputs. After StartCommunicationThread, a background loop polls each regulator's output on a
 * fixed interval and records setpoint and reading into a ring-buffer log. On any failure the loop
 * marks the state Error and pulses the hardware reset. ErrorHandler shares CommunicationLock with
 * that loop, so a pressure reset never overlaps a polling pass and is retried with hardware resets
 * between attempts. Setpoints live in PhysicalPressureSettings, and state and pressure changes
 * reach subscribers through events raised on the thread pool.
 */
namespace BioAssemblyBot.Core.Physical.Dispenser
{
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Threading;
  using System.Threading.Tasks;
  using BioAssemblyBot.Core.Calibration;
  using BioAssemblyBot.Core.Calibration.Gpio;
  using BioAssemblyBot.Core.Provider;

  using log4net;

  /// <summary>
  /// A line index of 0 or 1 selects the same slot in Clients, DispensingChannels,
  /// PhysicalPressureSettings and the first dimension of the pressure log store.
  /// </summary>
  public sealed class ClippardCordisDispenser : IDispenserProvider
  {
    /// <summary>
    /// The maximum number of attempts made for a command before giving up.
    /// </summary>
    private const int MaxCommandRetries = 5;

    private readonly ILog Log = LogManager.GetLogger(typeof(ClippardCordisDispenser));

    /// <summary>
    /// Switches the dispensing and reset digital outputs; the constructor rejects null, so it is
    /// always set.
    /// </summary>
    private readonly IRobotProvider RobotProvider;

    /// <summary>
    /// Regulator clients, one per air line: index 0 talks to Port and index 1 to Port2. Both are
    /// created in the constructor and used by the monitor thread, ErrorHandler and
    /// SetPressureAsync.
    /// </summary>
    private readonly ClippardCordisClient[] Clients = new ClippardCordisClient[2];

    /// <summary>
    /// Held by each monitor-loop pass and by ErrorHandler, so a polling pass and a pressure reset
    /// never run at the same time. SetPressureAsync and the dispense methods do not take it.
    /// </summary>
    private readonly SemaphoreSlim CommunicationLock = new SemaphoreSlim(1, 1);

    /// <summary>
    /// The interval between pressure checks when in the error state.
    /// </summary>
    private readonly TimeSpan ErrorSleepTime = TimeSpan.FromSeconds(5.0);

    /// <summary>
    /// The <see cref="object"/> used to synchronize <see cref="PressureMonitoringLog"/> access.
    /// </summary>
    private readonly object PressureMonitoringLogLocker = new object();

    /// <summary>
    /// The values of the channels used to provide instantaneous pressure settings.
    /// </summary>
    private readonly double[] PhysicalPressureSettings = new double[2];

    /// <summary>
    /// The interval between dispenser checks when in the error state.
    /// </summary>
    private readonly TimeSpan ResetSleepTime = TimeSpan.FromSeconds(1);

    /// <summary>
    /// The length of time to wait to confirm that the dispenser is operating correctly following a hardware reset.
    /// </summary>
    private readonly float ResetHardwareWaitTimeInSeconds;

    /// <summary>
    /// The time between consecutive pressure monitoring queries.
    /// </summary>
    private readonly TimeSpan PressureMonitoringInterval;

    //// The capacity of the pressure monitoring log.
    private readonly int PressureMonitoringLogCapacity;

    /// <summary>
    /// The pressure monitoring log.
    /// </summary>
    private readonly PressureMonitoringLogEntry[,] PressureMonitoringLogStore;

    /// <summary>
    /// The next available position in the pressure log.
    /// </summary>
    private int NextPressureMonitoringLogPosition;

    /// <summary>
    /// The output digital channels used to control the 2-way solenoid valves that determine
    /// the dispensing status of the dispenser.
    /// </summary>
    private readonly IReadOnlyList<OutputDigitalChannel> DispensingChannels;

    /// <summary>
    /// The output digital channels used to reset operation of the dispenser.
    /// </summary>
    private readonly IReadOnlyList<OutputDigitalChannel> ResetDispenserChannels;

    /// <summary>
    /// An <see cref="EventHandler{T}"/> that raises the <see cref="IDispenserProvider.PressureChanged"/> event.
    /// </summary>
    private EventHandler<DispenserEventArgs> PressureChangedInvoker;

    /// <summary>
    /// An <see cref="EventHandler{T}"/> that raises the <see cref="IDispenserProvider.StateChanged"/> event.
    /// </summary>
    private EventHandler<DispenserEventArgs> StateChangedInvoker;

    /// <summary>
    /// Host and the two ports below are the values kept when the calibration leaves Host empty or a
    /// port at zero.
    /// </summary>
    private readonly string Host = "127.0.0.1";

    private readonly int Port = 5000;

    private readonly int Port2 = 5001;

    /// <summary>
    /// Reading that every line must be at or below before ThreadedResetPressureImpl treats the
    /// zero-pressure reset as finished.
    /// </summary>
    private readonly double PressureOffThreshold;

    /// <summary>
    /// Backing field for DispenserState; it is assigned only in SetDispenserState and starts at the
    /// enum's default value.
    /// </summary>
    private DispenserState dispenserState;

    /// <summary>
    /// Validates the inputs, copies the calibration timing, picks host and ports with fallbacks,
    /// and creates both regulator clients. Monitoring does not start until StartCommunicationThread
    /// is called.
    /// </summary>
    public ClippardCordisDispenser(IRobotProvider robot,
                              DispenserCalibration calibration,
                              IEnumerable<OutputDigitalChannel> dispensingChannels,
                              IEnumerable<OutputDigitalChannel> resetDispenserChannels)
    {
      this.RobotProvider = robot ?? throw new ArgumentNullException(nameof(robot));

      if (calibration == null)
      {
        throw new ArgumentNullException(nameof(calibration));
      }

      if (dispensingChannels == null)
      {
        throw new ArgumentNullException(nameof(dispensingChannels));
      }

      // Materialized once, so the count check, the null check and the stored array all see the
      // same sequence.
      var channels = dispensingChannels.ToList();
      // Exactly AirLineCount (2) channels are required. Three channels throws ArgumentException
      // here, while a list with a null entry passes this check and is rejected below.
      if (channels.Count != AirLineCount)
      {
        throw new ArgumentException($"{AirLineCount} output digital channels must be provided but {channels.Count} were provided.");
      }

      if (channels.Any(c => c is null))
      {
        throw new ArgumentNullException(nameof(dispensingChannels), "An invalid channel was provided.");
      }

      this.DispensingChannels = channels.ToArray();

      // Reset channels may be an empty list, which only makes ResetHardware wait and return. Null
      // is rejected.
      var resetTemp = resetDispenserChannels?.ToList();
      if (resetTemp == null)
      {
        throw new ArgumentNullException(nameof(resetDispenserChannels));
      }

      this.ResetDispenserChannels = resetTemp;

      this.ResetHardwareWaitTimeInSeconds = calibration.ResetHardwareWaitTimeInSeconds;

      // A zero or negative interval falls back to five seconds, so the interval is always positive
      // after this block.
      if (calibration.PressureMonitoringIntervalMilliseconds > 0)
      {
        this.PressureMonitoringInterval = TimeSpan.FromMilliseconds(calibration.PressureMonitoringIntervalMilliseconds);
      }
      else
      {
        this.PressureMonitoringInterval = TimeSpan.FromSeconds(5.0);
      }

      this.PressureMonitoringLogCapacity = calibration.PressureMonitoringLogCapacity;
      // Because the interval is always positive here, logging is enabled exactly when the
      // calibrated capacity is above zero. For example, capacity 100 gives a store of 2 x 100
      // entries.
      if (this.PressureMonitoringLogCapacity > 0 && this.PressureMonitoringInterval.TotalMilliseconds > 0)
      {
        this.PressureMonitoringLogStore = new PressureMonitoringLogEntry[AirLineCount, this.PressureMonitoringLogCapacity];
        this.Log.InfoFormat(
          "{0}: Pressure Monitoring is enabled. PressureMonitoringInterval: {1}, PressureMonitoringLogCapacity: {2}",
          nameof(ClippardCordisDispenser),
          this.PressureMonitoringInterval.TotalMilliseconds,
          this.PressureMonitoringLogCapacity);
      }
      else
      {
        // A 0 x 0 store has Length 0, which the log getter and the monitor loop test to mean
        // monitoring is disabled.
        this.PressureMonitoringLogStore = new PressureMonitoringLogEntry[0, 0];
        this.Log.InfoFormat(
          "{0}: Pressure Monitoring is disabled. PressureMonitoringInterval: {1}",
          nameof(ClippardCordisDispenser),
          this.PressureMonitoringInterval.TotalMilliseconds);
      }

      // An empty host, or a zero port below, keeps the field initializer value instead of the
      // calibration value.
      if (string.IsNullOrEmpty(calibration.Host))
      {
        this.Log.Info("Watch out the Host value was empty. Using default Host value.");
      }
      else
      {
        this.Host = calibration.Host;
      }

      if (calibration.Port == 0)
      {
        this.Log.Info("Watch out the Port value was zero. Using default Port value.");
      }
      else
      {
        this.Port = calibration.Port;
      }

      if (calibration.Port2 == 0)
      {
        this.Log.Info("Watch out the Port2 value was zero. Using default Port2 value.");
      }
      else
      {
        this.Port2 = calibration.Port2;
      }
      this.Log.Info($"Opening client sockets for host {this.Host} at ports {this.Port} and {this.Port2}");
      this.PressureOffThreshold = calibration.PressureOffThreshold;
      this.Clients[0] = new ClippardCordisClient(this.Host, this.Port, TimeSpan.FromSeconds(1.0), TimeSpan.FromSeconds(1.0));
      this.Clients[1] = new ClippardCordisClient(this.Host, this.Port2, TimeSpan.FromSeconds(1.0), TimeSpan.FromSeconds(1.0));

    }

    /// <summary>
    /// Lock-free subscription: the handler is combined with a snapshot of the field and written
    /// back only if the field still holds that snapshot. Otherwise the loop retries with the newer
    /// value, so concurrent adds are not lost.
    /// </summary>
    public event EventHandler<DispenserEventArgs> PressureChanged
    {
      add
      {
        EventHandler<DispenserEventArgs> eventHandler;
        EventHandler<DispenserEventArgs> currentEventHandler = this.PressureChangedInvoker;
        do
        {
          eventHandler = currentEventHandler;
          EventHandler<DispenserEventArgs> newEventHandler = (EventHandler<DispenserEventArgs>)Delegate.Combine(eventHandler, value);
          // CompareExchange returns the value it found. When that equals the snapshot, the swap
          // happened and the loop ends.
          currentEventHandler = Interlocked.CompareExchange(ref this.PressureChangedInvoker, newEventHandler, eventHandler);
        }
        while (currentEventHandler != eventHandler);
      }

      // Uses the same compare-and-swap loop as add, but removes the handler instead.
      remove
      {
        EventHandler<DispenserEventArgs> eventHandler;
        EventHandler<DispenserEventArgs> currentEventHandler = this.PressureChangedInvoker;
        do
        {
          eventHandler = currentEventHandler;
          EventHandler<DispenserEventArgs> newEventHandler = (EventHandler<DispenserEventArgs>)Delegate.Remove(eventHandler, value);
          currentEventHandler = Interlocked.CompareExchange(ref this.PressureChangedInvoker, newEventHandler, eventHandler);
        }
        while (currentEventHandler != eventHandler);
      }
    }

    /// <summary>
    /// Uses the same compare-and-swap pattern as PressureChanged.
    /// </summary>
    public event EventHandler<DispenserEventArgs> StateChanged
    {
      add
      {
        EventHandler<DispenserEventArgs> eventHandler;
        EventHandler<DispenserEventArgs> currentEventHandler = this.StateChangedInvoker;
        do
        {
          eventHandler = currentEventHandler;
          EventHandler<DispenserEventArgs> newEventHandler = (EventHandler<DispenserEventArgs>)Delegate.Combine(eventHandler, value);
          currentEventHandler = Interlocked.CompareExchange(ref this.StateChangedInvoker, newEventHandler, eventHandler);
        }
        while (currentEventHandler != eventHandler);
      }

      remove
      {
        EventHandler<DispenserEventArgs> eventHandler;
        EventHandler<DispenserEventArgs> currentEventHandler = this.StateChangedInvoker;
        do
        {
          eventHandler = currentEventHandler;
          EventHandler<DispenserEventArgs> newEventHandler = (EventHandler<DispenserEventArgs>)Delegate.Remove(eventHandler, value);
          currentEventHandler = Interlocked.CompareExchange(ref this.StateChangedInvoker, newEventHandler, eventHandler);
        }
        while (currentEventHandler != eventHandler);
      }
    }

    /// <summary>
    /// Fixed limits, passed to subscribers through GetEventArgs.
    /// </summary>
    public double MaximumPressure => 86.0;

    public double MinimumPressure => 0.0;

    /// <summary>
    /// Number of air lines. The constructor, the index checks and the per-line loops rely on it
    /// matching the two Clients slots.
    /// </summary>
    public int AirLineCount => 2;

    /// <summary>
    /// Exposes the setpoint array itself, so enumerating it shows later writes from
    /// SetPressureAsync or a pressure reset.
    /// </summary>
    public IEnumerable<double> PressureSettings => this.PhysicalPressureSettings;

    public DispenserState DispenserState => this.dispenserState;

    /// <summary>
    /// Updates the dispenser state if required, and raises the appropriate events.
    /// </summary>
    /// <param name="state">The new dispenser state.</param>
    private void SetDispenserState(DispenserState state)
    {
      // An unchanged state is ignored, so repeated Error or Good settings raise no extra events
      // from here.
      if (state == this.dispenserState)
      {
        return;
      }

      this.dispenserState = state;
      this.RaiseStateChanged();
    }

    /// <summary>
    /// Returns a copy taken under the log lock, so callers never see a half-written pass. Once the
    /// ring buffer wraps, columns are in storage order, not time order.
    /// </summary>
    public PressureMonitoringLogEntry[,] PressureMonitoringLog
    {
      get
      {
        // When monitoring is disabled, a fresh empty array is returned instead of a copy.
        if (this.PressureMonitoringLogStore.Length <= 0)
        {
          return new PressureMonitoringLogEntry[0, 0];
        }

        var log = new PressureMonitoringLogEntry[AirLineCount, this.PressureMonitoringLogCapacity];
        lock (this.PressureMonitoringLogLocker)
        {
          for (int i = 0; i < AirLineCount; ++i)
          {
            for (int j = 0; j < this.PressureMonitoringLogCapacity; ++j)
            {
              log[i, j] = this.PressureMonitoringLogStore[i, j];
            }
          }
        }

        return log;
      }
    }

    public IEnumerable<OutputDigitalChannel> OutputChannels => this.DispensingChannels;

    /// <summary>
    /// Starts the monitoring loop on a background thread, which does not keep the process alive.
    /// Each call starts another loop over the same clients and lock.
    /// </summary>
    public void StartCommunicationThread(IPhysicalProvider dbprovider)
    {
      Thread communicationThread = new Thread(this.CommunicationThreadFunction)
      {
        Name = "Cordis Dispensers Monitoring",
        IsBackground = true,
      };

      communicationThread.Start();
    }

    /// <summary>
    /// Entry point of the communication <see cref="Thread"/>.
    /// </summary>
    private void CommunicationThreadFunction()
    {
      // firstRun is cleared before the first pass does any work, so a failure during that pass
      // still moves later iterations on to polling.
      bool firstRun = true;
      int line;

      while (true)
      {
        // The lock is held for the whole pass, including any ResetHardware after a failure. It is
        // released before the sleep, so ErrorHandler can run between passes.
        this.CommunicationLock.Wait();
        try
        {
          if (firstRun)
          {
            firstRun = false;
            // The first pass only probes each regulator by logging its identity and output;
            // nothing is written to the log store.
            this.LogInformation();
            this.SetDispenserState(DispenserState.Good);
            // SetDispenserState raises only on a change, so this extra raise makes sure
            // subscribers hear the state even if it was already Good.
            this.RaiseStateChanged();
          }
          else
          {
            for (line = 0; line < AirLineCount; line++)
            {
              // The measured output is read from the regulator here, while the setpoint is the
              // last value this class sent.
              var pressureActual = this.Clients[line].QueryOutputSignal();
              var pressureSetpoint = this.PhysicalPressureSettings[line];

              if (this.PressureMonitoringLogStore.Length > 0) // pressure monitoring is enabled.
              {
                lock (this.PressureMonitoringLogLocker)
                {
                  // Both lines write into the same column, so one column holds one timestamped
                  // pair of readings per pass.
                  this.PressureMonitoringLogStore[line, this.NextPressureMonitoringLogPosition] =
                     new PressureMonitoringLogEntry(DateTimeOffset.Now.ToUnixTimeMilliseconds(), pressureSetpoint, pressureActual);
                }
              }
            }

            // update the position.
            if (this.PressureMonitoringLogStore.Length > 0)  // pressure monitoring is enabled.
            {
              lock (this.PressureMonitoringLogLocker)
              {
                // The position advances once per pass, after both lines are written. With capacity
                // 3 it runs 0, 1, 2, 0, overwriting the oldest column.
                if (++this.NextPressureMonitoringLogPosition >= this.PressureMonitoringLogCapacity)
                {
                  this.NextPressureMonitoringLogPosition = 0;
                }
              }
            }

            // if all dispensers were previously in an error state, set the dispenser state to good.
            if (this.DispenserState != DispenserState.Good)
            {
              this.SetDispenserState(DispenserState.Good);
              this.RaiseStateChanged();
            }
          }
        }
        catch (OperationCanceledException)
        {
          // An OperationCanceledException ends the loop and the thread; any other exception is
          // logged and the loop keeps going.
          this.Log.Info("The pressure monitoring thread was cancelled.");
          break;
        }
        catch (Exception e)
        {
          string message;
          // For an AggregateException, the messages of its inner exceptions are joined, one per
          // line.
          if (e is AggregateException aggregateException)
          {
            message = string.Join(Environment.NewLine, aggregateException.InnerExceptions.Select(inner => inner.Message));
          }
          else
          {
            message = e.Message;
          }

          this.Log.Error($"Failed to communicate with electronics hardware. Message: {message}", e);
          // Marks the error, then pulses the hardware reset while still holding the lock. The next
          // pass returns the state to Good if polling succeeds.
          this.SetDispenserState(DispenserState.Error);
          this.RaiseStateChanged();
          this.ResetHardware();
        }
        finally
        {
          this.CommunicationLock.Release();
        }

        // The interval is counted from the end of a pass, so the time between polls is the
        // interval plus the pass duration.
        Thread.Sleep(this.PressureMonitoringInterval);
      }
    }

    /// <summary>
    /// Queries each regulator's identity, gains and output and logs them. Any failed query throws
    /// out of this method, which ResetHardware uses as its test for a responsive device.
    /// </summary>
    private void LogInformation()
    {
      for (int i = 0; i < 2; i++)
      {

        string ModelNumber = this.Clients[i].QueryModelNumber();
        string SerialNumber = this.Clients[i].QuerySerialNumber();
        double ProportionalGain = this.Clients[i].QueryProportionalGain();
        double IntegralGain = this.Clients[i].QueryIntegralGain();
        double output = this.Clients[i].QueryOutputSignal();
        this.Log.Info(string.Format(
          "Pressure Regulator {0} of {1}: ModelNumber {2} SerialNumber {3} ProportionalGain {4} IntegralGain {5} Output {6}",
          i + 1, AirLineCount, ModelNumber, SerialNumber, ProportionalGain, IntegralGain, output));
      }
    }

    /// <summary>
    /// Runs the action under CommunicationLock, with up to MaxCommandRetries attempts. Each failure
    /// sets Error and, unless it was the last attempt, pulses the hardware reset. With 5 attempts,
    /// failures 1 to 4 each trigger a reset and the fifth is rethrown. Success sets Good.
    /// </summary>
    private void ErrorHandler(Action UpdateClients)
    {
      this.CommunicationLock.Wait();

      try
      {
        int retries = 0;

        while (true)
        {
          try
          {
            UpdateClients();
            this.SetDispenserState(DispenserState.Good);
            break;
          }
          catch (Exception e)
          {
            this.Log.Error($"Failed to communicate with electronics hardware (Retry: {retries + 1}/{MaxCommandRetries}). Message: {e.Message}", e);
            this.SetDispenserState(DispenserState.Error);
            retries += 1;

            if (retries >= MaxCommandRetries)
            {
              // Rethrows the last failure with its original stack; the finally below still
              // releases the lock.
              throw;
            }

            this.ResetHardware();
          }
        }
      }
      finally
      {
        this.CommunicationLock.Release();
      }
    }

    /// <summary>
    /// No mechanical parameters apply to this dispenser, so the call completes at once.
    /// </summary>
    public Task SetMechanicalDispensingParametersAsync(double extendLength, double extendRate, double dispenseRate, double retractLength, double retractRate)
    {
      return Task.CompletedTask;
    }

    public Task<double> GetPressureAsync(int dispenserIndex)
    {
      if ((dispenserIndex < 0) || (dispenserIndex >= AirLineCount))
      {
        throw new ArgumentOutOfRangeException($"Index was out of the range of dispensers {dispenserIndex}");
      }
      // Returns the last setpoint sent, not a measured pressure; it is 0 until a pressure is set.
      return Task.FromResult(this.PhysicalPressureSettings[dispenserIndex]);

    }

    /// <summary>
    /// Sends the setpoint on the thread pool without taking CommunicationLock. The stored setting
    /// and the PressureChanged event follow only after the client call returns, so a throwing call
    /// leaves the old setting and propagates the exception.
    /// </summary>
    public async Task<bool> SetPressureAsync(double pressure, int dispenserIndex)
    {
      if ((dispenserIndex < 0) || (dispenserIndex >= AirLineCount))
      {
        throw new ArgumentOutOfRangeException($"Index was out of the range of dispensers {dispenserIndex}");
      }
      this.Log.Info($"Setting Pressure {pressure} psi on  dispenser {dispenserIndex}");

      await Task.Run(
        () => {

          this.Clients[dispenserIndex].SetPressure(pressure);
        }
      );
      this.PhysicalPressureSettings[dispenserIndex] = pressure;
      this.RaisedPressureChanged();
      return true;
    }

    public Task DispenseAsync(int dispenserIndex)
    {
      if ((dispenserIndex < 0) || (dispenserIndex >= AirLineCount))
      {
        throw new ArgumentOutOfRangeException($"Index was out of the range of dispensers {dispenserIndex}");
      }

      // Opens the line's valve with a single digital write and no result check; the returned task
      // is already complete.
      this.RobotProvider.SetDigitalOutput(this.DispensingChannels[dispenserIndex].Channel, true);
      return Task.CompletedTask;
    }

    public Task StopDispensingAsync(int dispenserIndex)
    {
      if ((dispenserIndex < 0) || (dispenserIndex >= AirLineCount))
      {
        throw new ArgumentOutOfRangeException($"Index was out of the range of dispensers {dispenserIndex}");
      }

      // Uses the retrying output call and blocks on its result. A false result is logged and
      // thrown as InvalidOperationException.
      if (!this.RobotProvider.SetDigitalOutputRetryAsync(this.DispensingChannels[dispenserIndex].Channel, false).Result)
      {
        string message = $"Failed to START dispensing using digital channel {this.DispensingChannels[dispenserIndex].Channel}";

        this.Log.Error(message);
        throw new InvalidOperationException(message);
      }

      return Task.CompletedTask;
    }

    public async Task ResetPressureAsync()
    {
      // Runs the blocking reset on the thread pool. PressureChanged fires only if the reset
      // finishes without throwing.
      await Task.Run(this.ThreadedResetPressureImpl);
      this.RaisedPressureChanged();
    }

    public async Task ResetAsync()
    {
      try
      {
        // Any failure of the pressure reset, including the final retry's exception, is logged and
        // swallowed, so this call completes normally.
        await this.ResetPressureAsync();
      }
      catch (Exception e)
      {
        this.Log.Error("Failed to reset the dispensers", e);
      }
    }

    /// <summary>
    /// Reset the dispenser hardware by toggling the digital reset channel.
    /// </summary>
    private void ResetHardware()
    {
      // Never throws: every failure is logged and followed by a ResetSleepTime pause.
      try
      {
        // With no reset channels there is nothing to toggle, so the method only waits
        // ResetSleepTime; callers retrying after a failure still pause.
        if (this.ResetDispenserChannels.Count == 0)
        {
          this.Log.Warn("No RESET dispenser channels configured.");
          Thread.Sleep(this.ResetSleepTime);
          return;
        }

        this.Log.Warn("Resetting the dispenser hardware now by toggling digital reset channel ON.");

        // All reset outputs go on together, stay on for one second, then go off together.
        foreach (var channel in this.ResetDispenserChannels)
        {
          this.RobotProvider.SetDigitalOutput(channel.Channel, true);
        }
        Thread.Sleep(1000);
        this.Log.Warn("Dispenser hardware reset started.  Toggling digital reset channel OFF.");

        foreach (var channel in this.ResetDispenserChannels)
        {
          this.RobotProvider.SetDigitalOutput(channel.Channel, false);
        }
        this.Log.Info($"Waiting {this.ResetHardwareWaitTimeInSeconds} seconds for dispenser to respond to a RESET hardware command.");

        DateTime timeStarted = DateTime.Now;
        // Polls every ResetSleepTime until a full LogInformation succeeds or
        // ResetHardwareWaitTimeInSeconds elapses; with 5 seconds that is about five tries. Being a
        // do-while, it makes at least one attempt even when the wait time is zero.
        do
        {
          try
          {
            // as soon as we get a successful response back, return.
            this.LogInformation();
            this.SetDispenserState(DispenserState.Good);
            return;
          }
          catch (Exception)
          {
            // Dont consider this an error, since this is expected until the dispenser is ready.
            this.Log.Warn($"Hardware reset has been invoked.  Waiting for dispenser response for {DateTime.Now.Subtract(timeStarted).TotalSeconds} seconds.");
          }

          Thread.Sleep(this.ResetSleepTime);
        }
        while (DateTime.Now.Subtract(timeStarted).TotalSeconds < this.ResetHardwareWaitTimeInSeconds);

        this.Log.Info($"Reset successfully invoked.  Waited for dispenser to become responsive for {this.ResetHardwareWaitTimeInSeconds} seconds.");
        // Once the wait runs out, one more probe is made; if it throws, the outer catch logs it.
        this.LogInformation();
      }
      catch (Exception ex)
      {
        this.Log.Error("Reset FAILED: " + ex.Message, ex);
        Thread.Sleep(this.ResetSleepTime);
      }
    }

    private void RaiseStateChanged()
    {
      // Handlers run on the thread pool, so a slow subscriber cannot hold up the monitor thread
      // while it owns CommunicationLock.
      Task.Run(this.RaiseStateChangedImpl);
    }

    private void RaiseStateChangedImpl()
    {
      try
      {
        // The event arguments are built when the task runs, so they show the state at that moment,
        // not at the time of the raise. Handler exceptions are logged and not rethrown.
        this.StateChangedInvoker?.Invoke(this, this.GetEventArgs());
      }
      catch (Exception e)
      {
        this.Log.Error("An error occurred handling StateChanged event.", e);
      }
    }

    private void RaisedPressureChanged()
    {
      // Uses the same thread-pool dispatch as RaiseStateChanged.
      Task.Run(this.RaisePressureChangedImpl);
    }

    private void RaisePressureChangedImpl()
    {
      try
      {
        this.PressureChangedInvoker?.Invoke(this, this.GetEventArgs());
      }
      catch (Exception e)
      {
        this.Log.Error("An error occurred handling PressureChanged event.", e);
      }
    }

    private DispenserEventArgs GetEventArgs()
    {
      // Both pressureSettings and pressures come from the stored setpoints, so subscribers see
      // commanded values, not measured ones.
      return new DispenserEventArgs(
        pressureSettings: this.PressureSettings,
        pressures: this.PressureSettings,
        maxPressure: this.MaximumPressure,
        minPressure: this.MinimumPressure,
        state: this.DispenserState,
        channels: this.OutputChannels);
    }
      public void SetNextDispenseDuration(double dispenseDurationMilliseconds)
      {
          //This dispenser doesn't require the adjust next dispensing feature.
          //Providing an empty method that satisfies the interface contract. 
      }

      private void ThreadedResetPressureImpl()
    {
      // Commands every line to zero and waits for the measured outputs to fall, all inside
      // ErrorHandler. A timeout therefore leads to a hardware reset and a new attempt, up to the
      // retry limit.
      this.ErrorHandler(
        () => {
          Task[] result = new Task[AirLineCount];

          for (int line = 0; line < AirLineCount; line++)
          {
            try
            {
              // If sending the command to a line throws, the error is logged and that line's slot
              // in the result array stays empty.
              result[line] = this.Clients[line].SetPressureAsync(0.0, default(CancellationToken));
            }
            catch (Exception e)
            {
              this.Log.Error($"An error occurred during {nameof(ClippardCordisDispenser)} {line} reset.", e);
            }
          }
          // All zero commands must complete before the readings are polled.
          Task.WaitAll(result);
          int maxIndex = -1;
          DateTime timeStarted = DateTime.Now;
          double maxPressure;
          do
          {
            Thread.Sleep(10);
            maxPressure = 0.0;
            for (int dispenserIndex = 0; dispenserIndex < AirLineCount; dispenserIndex++)
            {
              try
              {
                // A line whose query throws is logged and adds nothing to the maximum for that
                // poll.
                double currentPressure = this.Clients[dispenserIndex].QueryOutputSignal();
                if (currentPressure > maxPressure)
                {
                  maxPressure = currentPressure;
                  // maxIndex is not reset between polls, so it keeps the last line that read above
                  // zero; it stays -1 if none ever did.
                  maxIndex = dispenserIndex;
                }
              }
              catch (Exception e)
              {
                this.Log.Error($"An error occurred during {nameof(ClippardCordisDispenser)} {dispenserIndex} reset wait.", e);
              }
            }
            // After five seconds, the event log gets an error naming the line, and the
            // TimeoutException makes ErrorHandler retry.
            if (DateTime.Now.Subtract(timeStarted) > TimeSpan.FromSeconds(5))
            {
              string dispenserLocation = null;
              if (maxIndex == 0)
              {
                dispenserLocation = "(Right)";
              }
              else if (maxIndex == 1)
              {
                dispenserLocation = "(Left)";
              }
              EventLog.AddEvent(new BabEvent($"An Error Occurred While Waiting For Dispensers To Reset{dispenserLocation}. Current Pressure: {maxPressure}. Expected Pressure: {this.PressureOffThreshold}.", BabEvent.SeverityLevel.Error, DateTime.Now));
              throw new TimeoutException("Timeout occurred while waiting for dispensers to reset" +
                $"{Environment.NewLine}" +
                $"Dispenser {maxIndex} is currently at a pressure of {maxPressure}. The expected pressure was: {this.PressureOffThreshold}" +
                $"{Environment.NewLine}" +
                "Contact electrical support for this machine to continue dispensing.");
            }
          }
          while (maxPressure > this.PressureOffThreshold);
          // The stored setpoints are zeroed only after the readings drop, so a timed-out reset
          // leaves them as they were.
          for (int i = 0; i < AirLineCount; i++)
          {
            this.PhysicalPressureSettings[i] = 0.0;
          }
        });
    }
  }
}

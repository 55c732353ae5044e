/*
 * Presents a pressure regulator controller and a mechanical dispenser drive as one dispenser,
 * sending each property read and operation to one of them according to the robot's current tool
 * type. Both devices' pressure and state events are relayed through this object's own events,
 * keeping the original sender. StartCommunicationThread must run before any property or routed
 * method is used, because the routing reads the physical provider it stores. Properties and
 * SetNextDispenseDuration query the tool with false, while the asynchronous operations pass true.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BioAssemblyBot.Core.Calibration.Gpio;

namespace BioAssemblyBot.Core.Physical.Dispenser;

public sealed class FestoIdeaDriveMechanicalDispenser : IDispenserProvider
{
    private readonly FestoRegulatorController festo;
    /// <summary>
    /// Assigned only in StartCommunicationThread; until then every member that reads it throws
    /// NullReferenceException.
    /// </summary>
    private IPhysicalProvider _physicalProvider;

    private readonly IdeaDriveMechanicalDispenser ideaDrive;

    /// <summary>
    /// Backing delegates for the explicit event accessors; the handlers for both devices invoke the
    /// same delegate, so subscribers get one merged stream.
    /// </summary>
    private EventHandler<DispenserEventArgs> pressureChanged;
    private EventHandler<DispenserEventArgs> stateChanged;

    public FestoIdeaDriveMechanicalDispenser(FestoRegulatorController festo, IdeaDriveMechanicalDispenser ideaDrive)
    {
        this.festo = festo ?? throw new ArgumentNullException(nameof(festo));
        this.ideaDrive = ideaDrive ?? throw new ArgumentNullException(nameof(ideaDrive));

        // Subscriptions are made once for both devices, so events keep flowing from whichever
        // device is not selected by the current tool.
        this.festo.PressureChanged += Festo_PressureChanged;
        this.festo.StateChanged += Festo_StateChanged;

        IdeaDrive.PressureChanged += IdeaDrive_PressureChanged;
        IdeaDrive.StateChanged += IdeaDrive_StateChanged;
    }

    public IdeaDriveMechanicalDispenser IdeaDrive => ideaDrive;

    public event EventHandler<DispenserEventArgs> PressureChanged
    {
        add { pressureChanged += value; }
        remove { pressureChanged -= value; }
    }

    public event EventHandler<DispenserEventArgs> StateChanged
    {
        add { stateChanged += value; }
        remove { stateChanged -= value; }
    }

    /// <summary>
    /// The same tool test repeats in each property below: a null tool makes the ?. expression null,
    /// which is not equal to AmbientMechanicalDispenseCustom, so the regulator value is returned;
    /// only that one tool type selects IdeaDrive.
    /// </summary>
    public double MaximumPressure => _physicalProvider.Robot.CurrentTool(false)?.ToolType == ToolType.AmbientMechanicalDispenseCustom ? IdeaDrive.MaximumPressure : festo.MaximumPressure;

    public double MinimumPressure => _physicalProvider.Robot.CurrentTool(false)?.ToolType == ToolType.AmbientMechanicalDispenseCustom ? IdeaDrive.MinimumPressure : festo.MinimumPressure;

    public int AirLineCount => _physicalProvider.Robot.CurrentTool(false)?.ToolType == ToolType.AmbientMechanicalDispenseCustom ? IdeaDrive.AirLineCount : festo.AirLineCount;

    public IEnumerable<double> PressureSettings => _physicalProvider.Robot.CurrentTool(false)?.ToolType == ToolType.AmbientMechanicalDispenseCustom ? IdeaDrive.PressureSettings : festo.PressureSettings;

    public DispenserState DispenserState => _physicalProvider.Robot.CurrentTool(false)?.ToolType == ToolType.AmbientMechanicalDispenseCustom ? IdeaDrive.DispenserState : festo.DispenserState;

    public IEnumerable<OutputDigitalChannel> OutputChannels => _physicalProvider.Robot.CurrentTool(false)?.ToolType == ToolType.AmbientMechanicalDispenseCustom ? IdeaDrive.OutputChannels : festo.OutputChannels;

    public PressureMonitoringLogEntry[,] PressureMonitoringLog => _physicalProvider.Robot.CurrentTool(false)?.ToolType == ToolType.AmbientMechanicalDispenseCustom ? IdeaDrive.PressureMonitoringLog : festo.PressureMonitoringLog;

    /// <summary>
    /// The provider is stored before either device starts, and both devices are started whatever
    /// tool is mounted.
    /// </summary>
    public void StartCommunicationThread(IPhysicalProvider physicalProvider)
    {
        _physicalProvider = physicalProvider;
        festo.StartCommunicationThread(physicalProvider);
        IdeaDrive.StartCommunicationThread(physicalProvider);
    }

    /// <summary>
    /// The tool is checked on every call, so a tool change between calls sends the next call to the
    /// other device.
    /// </summary>
    public Task<bool> SetPressureAsync(double pressure, int dispenserIndex)
    {
        if (_physicalProvider.Robot.CurrentTool(true)?.ToolType == ToolType.AmbientMechanicalDispenseCustom)
        {
            return IdeaDrive.SetPressureAsync(pressure, dispenserIndex);
        }

        return festo.SetPressureAsync(pressure, dispenserIndex);
    }

    /// <summary>
    /// Goes to IdeaDrive regardless of the mounted tool; the regulator is never involved here.
    /// </summary>
    public Task SetMechanicalDispensingParametersAsync(double extendLength, double extendRate, double dispenseRate, double retractLength, double retractRate)
    {
        return IdeaDrive.SetMechanicalDispensingParametersAsync(extendLength, extendRate, dispenseRate, retractLength, retractRate);
    }

    /// <summary>
    /// Returns the selected device's task directly, without awaiting it, so any exceptions appear
    /// on that task.
    /// </summary>
    public Task<double> GetPressureAsync(int dispenserIndex)
    {
        if (_physicalProvider.Robot.CurrentTool(true)?.ToolType == ToolType.AmbientMechanicalDispenseCustom)
        {
            return IdeaDrive.GetPressureAsync(dispenserIndex);
        }

        return festo.GetPressureAsync(dispenserIndex);
    }

    public Task DispenseAsync(int dispenserIndex)
    {
        if (_physicalProvider.Robot.CurrentTool(true)?.ToolType == ToolType.AmbientMechanicalDispenseCustom)
        {
            return IdeaDrive.DispenseAsync(dispenserIndex);
        }

        return festo.DispenseAsync(dispenserIndex);
    }

    public Task StopDispensingAsync(int dispenserIndex)
    {
        if (_physicalProvider.Robot.CurrentTool(true)?.ToolType == ToolType.AmbientMechanicalDispenseCustom)
        {
            return IdeaDrive.StopDispensingAsync(dispenserIndex);
        }

        return festo.StopDispensingAsync(dispenserIndex);
    }

    /// <summary>
    /// Resets only the device selected by the current tool; the other device's pressure is left
    /// untouched.
    /// </summary>
    public Task ResetPressureAsync()
    {
        if (_physicalProvider.Robot.CurrentTool(true)?.ToolType == ToolType.AmbientMechanicalDispenseCustom)
        {
            return IdeaDrive.ResetPressureAsync();
        }

        return festo.ResetPressureAsync();
    }

    public Task ResetAsync()
    {
        if (_physicalProvider.Robot.CurrentTool(true)?.ToolType == ToolType.AmbientMechanicalDispenseCustom)
        {
            return IdeaDrive.ResetAsync();
        }

        return festo.ResetAsync();
    }

    /// <summary>
    /// Synchronous; uses the same false tool query as the properties, unlike the asynchronous
    /// operations above.
    /// </summary>
    public void SetNextDispenseDuration(double dispenseDurationMilliseconds)
    {
        if (_physicalProvider.Robot.CurrentTool(false)?.ToolType == ToolType.AmbientMechanicalDispenseCustom)
        {
            IdeaDrive.SetNextDispenseDuration(dispenseDurationMilliseconds);
        }
        else
        {
            festo.SetNextDispenseDuration(dispenseDurationMilliseconds);
        }
    }

    /// <summary>
    /// Passes on the original sender rather than this wrapper, so handlers can tell which device
    /// raised the event.
    /// </summary>
    private void Festo_PressureChanged(object sender, DispenserEventArgs e)
    {
        pressureChanged?.Invoke(sender, e);
    }

    private void Festo_StateChanged(object sender, DispenserEventArgs e)
    {
        stateChanged?.Invoke(sender, e);
    }

    private void IdeaDrive_PressureChanged(object sender, DispenserEventArgs e)
    {
        pressureChanged?.Invoke(sender, e);
    }

    private void IdeaDrive_StateChanged(object sender, DispenserEventArgs e)
    {
        stateChanged?.Invoke(sender, e);
    }
}

/*
 * Maps ring light irradiance on a grid around the sensor reading position and saves one profile
 * per height. It first needs a mounted tool and a calibration that is not overdue. Hours remaining
 * are computed from the stored irradiance values using the tool id given to the constructor. The
 * PWM output is then set from the last entries of the duty-cycle and frequency tables, and the
 * step waits. It scans 7 layers (z = 0 to 18 in steps of 3), each a 6-by-6 grid with y from 8 down
 * to -7 and x from -8 up to 7 in steps of 3, for 252 points. Each layer is saved under its z
 * offset. The finally block always turns the light off and fires a single update with the result.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using CALBETOR.Core.Geometry;
using BioAssemblyBot.Core.Calibration.Gpio;
using BioAssemblyBot.Core.Calibration.RingLight;
using BioAssemblyBot.Core.Gpio;
using BioAssemblyBot.Core.LightController;
using BioAssemblyBot.Core.LightController.CALBETOR;
using BioAssemblyBot.Core.LightSensor;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Provider;
using log4net;
using BioAssemblyBot.Core.Extensions;

namespace BioAssemblyBot.Core.Orchestration.Calibration.RingLight;

public sealed class DetermineRingLightBeamProfileOrchestration : PrintStateOrchestration
{
    private readonly ILightSensor _sensor;
    private readonly string _orchestrationName;
    private readonly IGpioManager _io;
    private readonly IPhysicalProvider _physical;

    public DetermineRingLightBeamProfileOrchestration(IRobotProvider robot, IGpioManager io, IPhysicalProvider physical, Core.Physical.ToolType toolType, Guid toolUniqueIdentifier, string name = "RingLight.DetermineRingLightBeamProfileOrchestration")
        : base(robot, name)
    {
        _io = io;
        _physical = physical;

        // The sensor is chosen from the constructor's toolType, while Execute takes positions from
        // the mounted tool's type.
        _sensor = LightSensorHelper.Create(ReadOnlyCalibration.RingLightMeasurement.RingLightPosition(toolType).SensorId);
        _orchestrationName = name;
        _toolUniqueIdentifier = toolUniqueIdentifier;
    }

    /// <summary>
    /// A static logger is shared by every instance and is named after the declaring type.
    /// </summary>
    private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    /// <summary>
    /// This delay and the next one are slept back to back, 1100 ms in all, after the PWM is set.
    /// </summary>
    private const int _delayMilliseconds = 100;
    private const int _delayLightMilliseconds = 1000;

    /// <summary>
    /// Backing value for Irradiance; SetIrradiance is its only writer.
    /// </summary>
    private float _irradiance;
    /// <summary>
    /// Each instance holds its own value, the one given to its constructor, which is used for the
    /// hours check.
    /// </summary>
    private Guid _toolUniqueIdentifier;

    public float Irradiance => _irradiance;

    private void SetIrradiance(float value)
    {
        _irradiance = value;
    }

    public override void Execute()
    {
        Status = OrchestratalStatus.Executing;

        var values = RingLightIrradianceValues.Load();

        // The as cast yields null both when no tool is returned and when the tool is not a Tool,
        // and either case faults with the reason appended to the orchestration name.
        var tool = _physical.Robot.CurrentTool(true) as Tool;
        if (tool == null)
        {
            Status = OrchestratalStatus.Faulted;
            FireOnUpdate(new RingLightBeamProfileDeterminationEventArgs(false, _orchestrationName + "Tool Required"));
            return;
        }
        var toolType = tool.ToolType;
        var toolUniqueId = tool.Identifier;
        // The as cast yields null if the controller for this tool type is not a
        // CalbetorDigitalLightController; the finally block below calls it.
        var lightController = _physical.LightControllerForToolType(toolType) as CalbetorDigitalLightController;

        var sensorCalibrationPosition =
            ReadOnlyCalibration.RingLightMeasurement.RingLightPosition(toolType);

        // Example: 720 maximum hours and 700 hours since the last calibration leave 20 hours. With
        // 730 hours since, the result is -10, and the step stops with Must Recalibrate.
        var hoursRemaining = sensorCalibrationPosition.MaxHoursBetweenCalibrations - values.GetHoursSinceLastCalibration(_toolUniqueIdentifier);
        var sensorReadingPosition = sensorCalibrationPosition.SensorReadingPosition;

        Status = OrchestratalStatus.Executing;
        
        // This runs after the tool has already been checked above, so a missing tool is reported
        // before this point is reached.
        if (_physical.Robot.CurrentTool(false) == null)
        {
            Status = OrchestratalStatus.Faulted;
            FireOnUpdate(new RingLightBeamProfileDeterminationEventArgs(false, _orchestrationName + "Tool Required"));
            return;
        }

        // Zero counts as overdue along with negative values.
        if (hoursRemaining <= 0)
        {
            Status = OrchestratalStatus.Faulted;
            FireOnUpdate(new RingLightBeamProfileDeterminationEventArgs(false, _orchestrationName + "Must Recalibrate"));
            return;
        }

        try
        {
            // ensure lowest settings possible while we are turning it on/off and changing the height
            if (RingLightIrradianceValues.DutyCycleValues.IsNullOrEmpty() || RingLightIrradianceValues.FrequencyValues.IsNullOrEmpty())
            {
                Status = OrchestratalStatus.Faulted;
                FireOnUpdate(new RingLightBeamProfileDeterminationEventArgs(false, _orchestrationName + "No Information"));
            }

            // The last entry of each table is taken as the lowest setting.
            var lowestDutyCycle = RingLightIrradianceValues.DutyCycleValues[RingLightIrradianceValues.DutyCycleValues.Length - 1];  // most negative
            var lowestFrequency = RingLightIrradianceValues.FrequencyValues[RingLightIrradianceValues.FrequencyValues.Length - 1];  // most negative
            // If the PWM cannot be set, the throw goes to the catch, and the finally block still
            // turns the light off.
            if (!_io.SetDigitalOutputPwm(OutputDigitalEnum.PwmSignal1, true, lowestDutyCycle, lowestFrequency))
            {
                throw new InvalidOperationException("Ring Light: setting lowest pwm failed");
            }
            // Together with the next sleep, this waits 1100 ms before the first move and reading.
            Thread.Sleep(_delayMilliseconds);
            Thread.Sleep(_delayLightMilliseconds);

            // mimic calibration
            var readingPosition = ReadOnlyCalibration.RingLightMeasurement.RingLightPosition(toolType).SensorReadingPosition;

            // more positions
            for (float z = 0; z <= 20; z += 3)
            {
                // Each layer starts a new list, so each saved profile holds only its own 36
                // points.
                var values2 = new List<RingLightBeamProfileIrradianceValue>();

                for (float y = 8; y >= -8; y -= 3)
                {
                    for (float x = -8; x <= 8; x += 3)
                    {
                        // position over reading position relative
                        var position = new SixAxisPoint(readingPosition);
                        position.XYZ.X += x;
                        position.XYZ.Y += y;
                        position.XYZ.Z += z;

                        if (!this.Robot.MoveToPoint(position, 1))
                        {
                            throw new RobotException($"{_orchestrationName} MoveToPoint {readingPosition} Failed");
                        }

                        int count = 0;
                        float? irr;
                        // Up to five readings are taken, stopping at the first one that has a
                        // value.
                        do
                        {
                            irr = _sensor.GetIrradiance();
                            count++;
                            _log.Debug($"{_orchestrationName} {x}, {y}, {z}: Irradiance: {irr}");
                        }
                        while (!irr.HasValue && count < 5);

                        // If all five readings were null, .Value throws. That ends the scan
                        // through the catch, and layers saved earlier stay stored.
                        values2.Add(new RingLightBeamProfileIrradianceValue(x, y, (float)irr.Value));
                    }
                }

                // now save using distance off of bottom as key
                var temp = new RingLightBeamProfileIrradianceValues();
                temp.SetIrradianceValues(values2);
                // The profile is keyed by the z offset above the reading position.
                temp.Save(z);
            }

            // Returning from the try still runs the finally block, which sets Finished and fires
            // the update.
            return;
        }
        catch (Exception ex)
        {
            // No update is fired here; the finally block reports the Faulted status.
            _log.Error($"{_orchestrationName} ERROR: {ex.Message}\r\nStack:{ex.StackTrace}");
            Status = OrchestratalStatus.Faulted;
        }
        finally
        {
            // let world know we are off, here we just try to continue even if requested to turn off didn't work

            if (!lightController.LightOff(toolType, toolUniqueId))
            {
                _log.Error($"LightOff Failed!");
                Status = OrchestratalStatus.Faulted;
            }

            // Only a step that is still Executing becomes Finished, so any earlier Faulted is
            // kept.
            if (Status == OrchestratalStatus.Executing)
            {
                Status = OrchestratalStatus.Finished;
            }

            // The message is just the status name, and success is true only when the status is
            // Finished.
            FireOnUpdate(new RingLightBeamProfileDeterminationEventArgs(Status == OrchestratalStatus.Finished, $"{Status}"));
        }
    }
}

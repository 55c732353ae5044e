/*
 * Calibrates the ring light by stepping the PWM output through each paired entry of the duty-cycle
 * and frequency tables and reading irradiance at each setting. The readings are stored under the
 * tool id given to the constructor. The hours-since-calibration counter is then reset, the values
 * are saved, and the light controller's calibration is reloaded. A mounted tool is required, but
 * there is no hours-remaining check before calibrating. The finally block turns the light off,
 * recomputes hours remaining, and reads the stored minimum and maximum. It faults if either is
 * null and reports everything in a RingLightCalibrationEventArgs.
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

namespace BioAssemblyBot.Core.Orchestration.Calibration.RingLight;

public sealed class GatherLightSensorDataOrchestration : PrintStateOrchestration
{
    private readonly ILightSensor _sensor;
    private readonly string _orchestrationName;
    private readonly IGpioManager _io;
    private readonly IPhysicalProvider _physical;

    public GatherLightSensorDataOrchestration(IRobotProvider robot, IGpioManager io, IPhysicalProvider physical, Core.Physical.ToolType toolType, Guid toolUniqueIdentifier, string name = "RingLight.GatherLightSensorDataOrchestration")
        : base(robot, name)
    {
        _io = io;
        _physical = physical;

        _sensor = LightSensorHelper.Create(ReadOnlyCalibration.RingLightMeasurement.RingLightPosition(toolType).SensorId);
        _orchestrationName = name;
        _toolUniqueIdentifier = toolUniqueIdentifier;
    }

    private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    private const int _delayMilliseconds = 100;
    private const int _delayLightMilliseconds = 1000;

    private float _irradiance;
    /// <summary>
    /// Each instance holds its own value. It is set by the constructor, not by the tool that is
    /// currently mounted.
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

        // This one loaded object is checked for hours, updated with the new readings, saved, and
        // read again for the min and max in the finally block.
        var values = RingLightIrradianceValues.Load();

        var tool = _physical.Robot.CurrentTool(true) as Tool;
        if (tool == null)
        {
            Status = OrchestratalStatus.Faulted;
            // Hours remaining are reported as 0 here because they have not been computed yet.
            FireOnUpdate(new LightHead.RingLightCalibrationEventArgs(false, _orchestrationName + "Tool Required", 0, null, null, false));
            return;
        }
        var toolType = tool.ToolType;
        var toolUniqueId = tool.Identifier;
        var lightController = _physical.LightControllerForToolType(toolType) as CalbetorDigitalLightController;

        var sensorCalibrationPosition =
            ReadOnlyCalibration.RingLightMeasurement.RingLightPosition(toolType);

        // Computed before calibrating, for the early-failure update; the finally block recomputes
        // it after the reset.
        var hoursRemaining = sensorCalibrationPosition.MaxHoursBetweenCalibrations - values.GetHoursSinceLastCalibration(_toolUniqueIdentifier);
        var sensorReadingPosition = sensorCalibrationPosition.SensorReadingPosition;

        Status = OrchestratalStatus.Executing;
        
        if (_physical.Robot.CurrentTool(false) == null)
        {
            Status = OrchestratalStatus.Faulted;
            // The int cast drops any fraction toward zero; for example, 12.7 hours is reported as
            // 12.
            FireOnUpdate(new LightHead.RingLightCalibrationEventArgs(false, _orchestrationName + "Tool Required", (int)hoursRemaining, null, null, false));
            return;
        }

        try
        { 
            // The output is switched on, then given a duty cycle of 10 and a frequency of 100 with
            // its enable flag false, before the loop.
            _io.SetDigitalOutput(OutputDigitalEnum.PwmSignal1, true);
            _io.SetDigitalOutputPwm(OutputDigitalEnum.PwmSignal1, false, 10, 100);

            _log.Debug($"{_orchestrationName} sensorReadingPosition: {sensorReadingPosition}");

            var orderValues = new List<RingLightIrradianceValue>();
            // FrequencyValues is read with the same index as DutyCycleValues. If it is shorter,
            // the read throws, and that is handled by the catch.
            for (int i = 0; i < RingLightIrradianceValues.DutyCycleValues.Length; i++)
            {
                var dutyCycle = RingLightIrradianceValues.DutyCycleValues[i];
                var frequency = RingLightIrradianceValues.FrequencyValues[i];

                if (!_io.SetDigitalOutputPwm(OutputDigitalEnum.PwmSignal1, true, dutyCycle, frequency))
                {
                    throw new InvalidOperationException("Ring Light: setting pwm failed");
                }
                // Together with the next sleep, this waits 1100 ms at each setting before reading.
                Thread.Sleep(_delayMilliseconds);
                Thread.Sleep(_delayLightMilliseconds);

                // Up to five readings are taken. If all are null, null is stored in the entry
                // rather than throwing.
                float? irrad = null;
                int count = 0;
                do
                {
                    irrad = _sensor.GetIrradiance();
                    count++;
                } while (!irrad.HasValue && count < 5);

                var ir = new RingLightIrradianceValue() { Frequency = frequency, DutyCycle = dutyCycle, Irradiance = irrad };
                _log.Debug($"{_orchestrationName} Frequency: {frequency} Duty Cycle: {dutyCycle}: Irradiance: {irrad}");

                orderValues.Add(ir);
            }
             
            // The light is switched off before the values are saved; the finally block switches it
            // off again.
            lightController?.LightOff(toolType, toolUniqueId);

            // The readings are keyed by the constructor's tool id, not by the mounted tool's
            // Identifier.
            values.SetIrradianceValues(_toolUniqueIdentifier, orderValues.ToArray());
            // The reset comes after the store, so the hours recomputed in the finally block count
            // from this calibration.
            values.ResetHoursSinceLastCalibration(_toolUniqueIdentifier);
            values.Save();

            // Called only after Save has written the new values.
            lightController.ReloadCalibration();
        }
        catch (Exception ex)
        {
            // An exception here skips any of the store, reset and save not yet done, so the stored
            // values are the ones loaded at the start.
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

            if (Status == OrchestratalStatus.Executing)
            {
                Status = OrchestratalStatus.Finished;
            }

            // After a successful reset, this comes out near MaxHoursBetweenCalibrations; for
            // example, about 720 if that maximum is 720.
            hoursRemaining = sensorCalibrationPosition.MaxHoursBetweenCalibrations - values.GetHoursSinceLastCalibration(_toolUniqueIdentifier);

            var minValue = values.GetMinimumIrradiance(_toolUniqueIdentifier);
            var maxValue = values.GetMaximumIrradiance(_toolUniqueIdentifier);
            // A null minimum or maximum faults the step even after Finished was set above, so
            // success can be overturned here.
            if (minValue == null || maxValue == null)
            {
                _log.Error($"Calibration is in a bad state, try recalibrating. ({minValue}, {maxValue})");
                Status = OrchestratalStatus.Faulted;
            }
            else
            {
                _log.Debug($"{_orchestrationName} {Irradiance}    Hours remaining {(int)hoursRemaining}  Stats ({minValue}):({maxValue})");
            }

            var success = Status == OrchestratalStatus.Finished;
            // A null minimum or maximum is reported as 0f, and the expiration flag is always
            // false.
            FireOnUpdate(new LightHead.RingLightCalibrationEventArgs(success, $"{Status}", (int)hoursRemaining, minValue == null ? 0f : minValue.Irradiance, maxValue == null ? 0f : maxValue.Irradiance, false));
        }
    }
}

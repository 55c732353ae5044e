/*
 * Applies a list of air-line settings to the dispenser, one line at a time in list order. For each
 * setting with an in-range line index, an enabled status sets the line's pressure and starts
 * dispensing, while a disabled status sets the pressure to zero and stops dispensing. After each
 * change, a continuation rethrows any fault and trims " measured" from the robot's step
 * description. A fault on any line ends the loop, sends a DispensingControllerError event and
 * marks the orchestration Faulted, leaving the remaining lines untouched.
 */
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Physical.Dispenser;
using BioAssemblyBot.Core.Pressure;
using BioAssemblyBot.Core.Provider;
using log4net;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BioAssemblyBot.Core.Orchestration.AirLines
{
    public sealed class SetAirLineOrchestration : PrintStateOrchestration
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(SetAirLineOrchestration));
        private readonly IEventSender _eventSender;
        private readonly IPhysicalProvider _physicalProvider;
        private readonly List<AirLineSetting> _airlines;

        public SetAirLineOrchestration(IPhysicalProvider physicalProvider, IRobotProvider robot, IEventSender eventSender, List<AirLineSetting> airLineSettings)
            : base(robot, nameof(SetAirLineOrchestration))
        {
            _physicalProvider = physicalProvider;
            _eventSender = eventSender;
            _airlines = airLineSettings;
        }

        public override void Execute()
        {
            Status = OrchestratalStatus.Executing;
            try
            {
                var dispenser = _physicalProvider.Dispenser;
                // Without a dispenser nothing is changed, and the orchestration still ends as
                // Finished.
                if (dispenser != null)
                    foreach (var airlineSetting in _airlines)
                    {
                        var airline = airlineSetting.AirLine;
                        // Line indices are zero-based: with an AirLineCount of 4, indices 0 to 3
                        // are applied, and 4 or any negative index is skipped silently.
                        if (airline < 0 || dispenser.AirLineCount < airline + 1)
                            continue;
                        // Each task is waited on, so Finished is set after the lines change.
                        // Their faults reach the catch below.
                        if (airlineSetting.Status)
                            SetAirLine(airline, airlineSetting.Pressure).ContinueWith((ignore) =>
                            {
                                // Rethrowing the antecedent's exception first keeps a failed
                                // pressure or dispense call from being hidden by the description
                                // cleanup that follows.
                                ignore.GetAwaiter().GetResult();
                                // Robot comes from the PrintStateOrchestration base; a null
                                // provider or a blank description leaves nothing to trim.
                                IRobotProvider hwi = Robot;
                                if (hwi == null)
                                    return;
                                var stepDescription = hwi.StepDescription;
                                if (string.IsNullOrWhiteSpace(stepDescription))
                                    return;
                                
                                hwi.StepDescription = stepDescription.Replace(" measured", "");
                            }).GetAwaiter().GetResult();
                        else
                            SetAirLine(airline).ContinueWith((ignore) =>
                            {
                                ignore.GetAwaiter().GetResult();
                                IRobotProvider hwi = Robot;
                                if (hwi == null)
                                    return;
                                var stepDescription = hwi.StepDescription;
                                if (string.IsNullOrWhiteSpace(stepDescription))
                                    return;
                                hwi.StepDescription = stepDescription.Replace(" measured", "");
                            }).GetAwaiter().GetResult();
                    }
            }
            catch (Exception ex)
            {
                Status = OrchestratalStatus.Faulted;
                _logger.Error("Set Air Line orchestration failed!", ex);
                _eventSender.SendEvent("DispensingControllerError", BabEvent.SeverityLevel.Anomaly);
                FireOnExceptionThrown(new OrchestrationException(this,
                    "Orchestration failed! " + ex.Message));

                return;
            }

            Status = OrchestratalStatus.Finished;
        }

        private async Task SetAirLine(int airLine)
        {
            var dispenser = _physicalProvider.Dispenser;
            // ConfigureAwait(false) lets these continuations run without the caller's
            // synchronization context, which Execute blocks on through GetResult. The pressure is
            // zeroed before the line is stopped.
            await dispenser.SetPressureAsync(0, airLine).ConfigureAwait(false);
            await dispenser.StopDispensingAsync(airLine).ConfigureAwait(false);
        }

        private async Task SetAirLine(int airLine, double pressure)
        {
            var dispenser = _physicalProvider.Dispenser;
            // The target pressure is set before dispensing starts on that line.
            await dispenser.SetPressureAsync(pressure, airLine).ConfigureAwait(false);
            await dispenser.DispenseAsync(airLine).ConfigureAwait(false);
        }
    }
}

/*
 * Copies the primary and secondary air-pressure readings, and the dispenser's allowed pressure
 * range when a dispenser is configured, from the read-only calibration into public properties that
 * callers read after Execute. It has no requirements and no robot motion; an exception while
 * reading marks it Faulted and raises the exception callback.
 */
using BioAssemblyBot.Core.Calibration;
using System;
using System.Runtime.Serialization;

namespace BioAssemblyBot.Core.Orchestration.Calibration
{
    [DataContract]
    public sealed class GetAirPressureOrchestration : Components.Orchestration
    {
        public double PrimaryPressure { get; private set; }
        public double SecondaryPressure { get; private set; }
        public double MaxPSI { get; private set; }
        public double MinPSI { get; private set; }

        public GetAirPressureOrchestration() : base("Get Air Pressure Orchestration", 10) { }

        public override void Execute()
        {
            this.Status = Components.OrchestratalStatus.Executing;
            try
            {

                PrimaryPressure = ReadOnlyCalibration.AirPressureMeasurement.PrimaryPressure;
                SecondaryPressure = ReadOnlyCalibration.AirPressureMeasurement.SecondaryPressure;
                // Without a dispenser, MaxPSI and MinPSI keep their previous values, which are
                // zero on a new instance.
                if (ReadOnlyCalibration.Dispenser != null)
                {

                    MaxPSI = ReadOnlyCalibration.Dispenser.MaximumPressure;
                    MinPSI = ReadOnlyCalibration.Dispenser.MinimumPressure;
                }
            }
            catch (Exception ex)
            {
                Status = Components.OrchestratalStatus.Faulted;
                FireOnExceptionThrown(new Components.OrchestrationException(this, "Exception thrown: " + ex.Message));
                return;
            }
            Status = Components.OrchestratalStatus.Finished;
        }
    }
}

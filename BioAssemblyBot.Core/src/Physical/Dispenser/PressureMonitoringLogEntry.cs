/*
 * Holds one pressure-monitoring sample: when it was logged, as a long, the pressure that was
 * commanded and the pressure that was measured.
 */
namespace BioAssemblyBot.Core.Physical.Dispenser
{
    public struct PressureMonitoringLogEntry
    {
        public long LoggedAt;
        public double PressureCommand;
        public double PressureMeasurement;

        public PressureMonitoringLogEntry(
            long loggedAt,
            double pressureCommand,
            double pressureMeasurement)
        {
            this.LoggedAt = loggedAt;
            this.PressureCommand = pressureCommand;
            this.PressureMeasurement = pressureMeasurement;
        }
    }
}

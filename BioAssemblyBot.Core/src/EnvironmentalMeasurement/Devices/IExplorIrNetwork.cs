/*
 * Exposes current environmental measurements from the network and a command to reboot it.
 */
namespace BioAssemblyBot.Core.EnvironmentalMeasurement.Devices
{
    public interface IExplorIrNetwork
    {
        EnvironmentalMeasurements Measurements { get; }

        void Reboot();
    }
}

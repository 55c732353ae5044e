/*
 * Contract to start and stop an air knife, each reporting success, and to toggle hardware
 * simulation.
 */
namespace BioAssemblyBot.Core.AirKnife
{
    public interface IAirKnifeProvider
    {
        bool StartAirKnife();
        bool StopAirKnife();
        bool GetHardwareSimulated();
        void SetHardwareSimulated(bool isSimulated);
    }
}

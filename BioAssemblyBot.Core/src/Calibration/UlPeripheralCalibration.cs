namespace BioAssemblyBot.Core.Calibration
{
    /// <summary>
    /// The UL peripheral I/O board: the device that calibration channels name "UL".
    /// </summary>
    public class UlPeripheralCalibration
    {
        public string DeviceIdentifier { get; set; } = "UL";
    }

    /// <summary>
    /// The second UL peripheral I/O board (ambient bay tool identification): device "UL_A".
    /// </summary>
    public class UlAPeripheralCalibration
    {
        public string DeviceIdentifier { get; set; } = "UL_A";
    }
}

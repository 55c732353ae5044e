/*
 * Device kinds whose numeric values become the two hex type digits of identifiers such as
 * "as04012C".
 */
namespace Calbetor.Hardware
{
    public enum DeviceTypes
    {
        Unknown = 0x00,
        IO = 0x01,
        MotorController = 0x02,
        LightSensor = 0x03,
        Pipette = 0x04,
        PlateStorage = 0x05,
        SyringePump = 0x06,
        Imager = 0x07,
        Ultrasound = 0x08,
        Incubator = 0x09
    }
}

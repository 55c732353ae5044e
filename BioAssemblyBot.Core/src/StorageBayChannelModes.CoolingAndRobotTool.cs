/*
 * Maps a storage bay or the robot tool to the analog inputs and digital outputs that its
 * temperature channel uses, then passes that set to a shared helper that appends temperature
 * channel modes to a list the caller owns. For bays, the bay's Type picks a family of channels.
 * For the Universal and Voltron families, the bay's zero-based Number then picks one of 24
 * numbered channel sets. A Cooling bay has a single channel set, and its fan output is replaced by
 * the cooling output when calibration defines no fan channel. The robot tool also has one fixed
 * channel set, reached through two entry points that differ only in which helper receives it. The
 * methods shown keep nothing between calls and hand their results back through the list passed by
 * ref.
 */
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.Calibration.Gpio;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Temperature;
using System;
using System.Collections.Generic;

internal static partial class StorageBayChannelModes
{
    /// <summary>
    /// Dispatches on the bay's Type and forwards four channel identifiers plus the bay to
    /// AddTemperatureConfigurations, always in this order: identification input, temperature input,
    /// cooling output, fan output. The list is passed by ref all the way down, so if the helper
    /// reassigns it, the caller's variable sees the new list. A null bay, or a bay whose Type is
    /// not Cooling, Universal or Voltron, adds nothing and throws nothing. Universal and Voltron
    /// bays whose number is outside the supported range throw NotSupportedException, and nothing is
    /// added for them.
    /// </summary>
    public static void AddStorageBayChannelModes(CalibrationValues calibrationValues, TemperatureStorageBay storageBay, ref List<TemperatureChannelMode> channelModes)
    {
        // The null-conditional makes Type null for a null bay, so this comparison and the two
        // below are all false and the method returns with channelModes untouched. Cooling bays
        // never read Number, so every Cooling bay gets the same channel set whatever its number.
        if (storageBay?.Type == StorageBayType.Cooling)
        {
            // A non-null result means calibration defines a digital output for the cooling bay
            // fan, and that choice decides what goes into the fan slot below. calibrationValues is
            // dereferenced only in this branch. A null calibration therefore throws here for a
            // Cooling bay, while the other branches pass it on unread.
            if (calibrationValues.Channels.OutputDigital(OutputDigitalEnum.CoolingBayFanSignal, false).HasValue)
            {
                // The fan channel exists, so the helper receives four distinct channels:
                // identification, temperature value, cooling signal and fan signal.
                AddTemperatureConfigurations(calibrationValues, storageBay, InputAnalogEnum.CoolingBayToolIdentification, InputAnalogEnum.CoolingBayToolTemperatureValue, OutputDigitalEnum.CoolingBaySignal, OutputDigitalEnum.CoolingBayFanSignal, ref channelModes);
            }
            else
            {
                // With no fan channel in calibration, CoolingBaySignal fills both the cooling and
                // the fan slot. The helper therefore receives the same OutputDigitalEnum value
                // twice instead of a fan output that calibration does not define.
                AddTemperatureConfigurations(calibrationValues, storageBay, InputAnalogEnum.CoolingBayToolIdentification, InputAnalogEnum.CoolingBayToolTemperatureValue, OutputDigitalEnum.CoolingBaySignal, OutputDigitalEnum.CoolingBaySignal, ref channelModes);
            }
        }
        // This is a separate if, not an else-if. Each check compares the same Type against a
        // different value, so a given bay type matches at most one of the three branches, and
        // their order does not change the result.
        if (storageBay?.Type == StorageBayType.Universal)
        {
            // Number is zero-based, while the channel names are numbered from 1, so one is added
            // before matching. For example, Number 0 becomes case 1 and selects the ...1 channels,
            // and Number 23 becomes case 24 and selects the ...24 channels.
            switch (storageBay.Number + 1)
            {
                // Every case passes the same four Universal channel kinds and differs only in the
                // numeric suffix. The channels are picked by enum member name rather than computed
                // from the number. Supporting more bays therefore needs new enum members and a new
                // case here, otherwise those bays land in the default branch.
                case 1:
                    AddTemperatureConfigurations(calibrationValues, storageBay, InputAnalogEnum.UniversalBayToolIdentification1, InputAnalogEnum.UniversalBayToolTemperatureValue1, OutputDigitalEnum.UniversalBayCoolingSignal1, OutputDigitalEnum.UniversalBayFanSignal1, ref channelModes);
                    break;
                case 2:
                    AddTemperatureConfigurations(calibrationValues, storageBay, InputAnalogEnum.UniversalBayToolIdentification2, InputAnalogEnum.UniversalBayToolTemperatureValue2, OutputDigitalEnum.UniversalBayCoolingSignal2, OutputDigitalEnum.UniversalBayFanSignal2, ref channelModes);
                    break;
                case 3:
                    AddTemperatureConfigurations(calibrationValues, storageBay, InputAnalogEnum.UniversalBayToolIdentification3, InputAnalogEnum.UniversalBayToolTemperatureValue3, OutputDigitalEnum.UniversalBayCoolingSignal3, OutputDigitalEnum.UniversalBayFanSignal3, ref channelModes);
                    break;
                case 4:
                    AddTemperatureConfigurations(calibrationValues, storageBay, InputAnalogEnum.UniversalBayToolIdentification4, InputAnalogEnum.UniversalBayToolTemperatureValue4, OutputDigitalEnum.UniversalBayCoolingSignal4, OutputDigitalEnum.UniversalBayFanSignal4, ref channelModes);
                    break;
                case 5:
                    AddTemperatureConfigurations(calibrationValues, storageBay, InputAnalogEnum.UniversalBayToolIdentification5, InputAnalogEnum.UniversalBayToolTemperatureValue5, OutputDigitalEnum.UniversalBayCoolingSignal5, OutputDigitalEnum.UniversalBayFanSignal5, ref channelModes);
                    break;
                case 6:
                    AddTemperatureConfigurations(calibrationValues, storageBay, InputAnalogEnum.UniversalBayToolIdentification6, InputAnalogEnum.UniversalBayToolTemperatureValue6, OutputDigitalEnum.UniversalBayCoolingSignal6, OutputDigitalEnum.UniversalBayFanSignal6, ref channelModes);
                    break;
                case 7:
                    AddTemperatureConfigurations(calibrationValues, storageBay, InputAnalogEnum.UniversalBayToolIdentification7, InputAnalogEnum.UniversalBayToolTemperatureValue7, OutputDigitalEnum.UniversalBayCoolingSignal7, OutputDigitalEnum.UniversalBayFanSignal7, ref channelModes);
                    break;
                case 8:
                    AddTemperatureConfigurations(calibrationValues, storageBay, InputAnalogEnum.UniversalBayToolIdentification8, InputAnalogEnum.UniversalBayToolTemperatureValue8, OutputDigitalEnum.UniversalBayCoolingSignal8, OutputDigitalEnum.UniversalBayFanSignal8, ref channelModes);
                    break;
                case 9:
                    AddTemperatureConfigurations(calibrationValues, storageBay, InputAnalogEnum.UniversalBayToolIdentification9, InputAnalogEnum.UniversalBayToolTemperatureValue9, OutputDigitalEnum.UniversalBayCoolingSignal9, OutputDigitalEnum.UniversalBayFanSignal9, ref channelModes);
                    break;
                case 10:
                    AddTemperatureConfigurations(calibrationValues, storageBay, InputAnalogEnum.UniversalBayToolIdentification10, InputAnalogEnum.UniversalBayToolTemperatureValue10, OutputDigitalEnum.UniversalBayCoolingSignal10, OutputDigitalEnum.UniversalBayFanSignal10, ref channelModes);
                    break;
                case 11:
                    AddTemperatureConfigurations(calibrationValues, storageBay, InputAnalogEnum.UniversalBayToolIdentification11, InputAnalogEnum.UniversalBayToolTemperatureValue11, OutputDigitalEnum.UniversalBayCoolingSignal11, OutputDigitalEnum.UniversalBayFanSignal11, ref channelModes);
                    break;
                case 12:
                    AddTemperatureConfigurations(calibrationValues, storageBay, InputAnalogEnum.UniversalBayToolIdentification12, InputAnalogEnum.UniversalBayToolTemperatureValue12, OutputDigitalEnum.UniversalBayCoolingSignal12, OutputDigitalEnum.UniversalBayFanSignal12, ref channelModes);
                    break;
                case 13:
                    AddTemperatureConfigurations(calibrationValues, storageBay, InputAnalogEnum.UniversalBayToolIdentification13, InputAnalogEnum.UniversalBayToolTemperatureValue13, OutputDigitalEnum.UniversalBayCoolingSignal13, OutputDigitalEnum.UniversalBayFanSignal13, ref channelModes);
                    break;
                case 14:
                    AddTemperatureConfigurations(calibrationValues, storageBay, InputAnalogEnum.UniversalBayToolIdentification14, InputAnalogEnum.UniversalBayToolTemperatureValue14, OutputDigitalEnum.UniversalBayCoolingSignal14, OutputDigitalEnum.UniversalBayFanSignal14, ref channelModes);
                    break;
                case 15:
                    AddTemperatureConfigurations(calibrationValues, storageBay, InputAnalogEnum.UniversalBayToolIdentification15, InputAnalogEnum.UniversalBayToolTemperatureValue15, OutputDigitalEnum.UniversalBayCoolingSignal15, OutputDigitalEnum.UniversalBayFanSignal15, ref channelModes);
                    break;
                case 16:
                    AddTemperatureConfigurations(calibrationValues, storageBay, InputAnalogEnum.UniversalBayToolIdentification16, InputAnalogEnum.UniversalBayToolTemperatureValue16, OutputDigitalEnum.UniversalBayCoolingSignal16, OutputDigitalEnum.UniversalBayFanSignal16, ref channelModes);
                    break;
                case 17:
                    AddTemperatureConfigurations(calibrationValues, storageBay, InputAnalogEnum.UniversalBayToolIdentification17, InputAnalogEnum.UniversalBayToolTemperatureValue17, OutputDigitalEnum.UniversalBayCoolingSignal17, OutputDigitalEnum.UniversalBayFanSignal17, ref channelModes);
                    break;
                case 18:
                    AddTemperatureConfigurations(calibrationValues, storageBay, InputAnalogEnum.UniversalBayToolIdentification18, InputAnalogEnum.UniversalBayToolTemperatureValue18, OutputDigitalEnum.UniversalBayCoolingSignal18, OutputDigitalEnum.UniversalBayFanSignal18, ref channelModes);
                    break;
                case 19:
                    AddTemperatureConfigurations(calibrationValues, storageBay, InputAnalogEnum.UniversalBayToolIdentification19, InputAnalogEnum.UniversalBayToolTemperatureValue19, OutputDigitalEnum.UniversalBayCoolingSignal19, OutputDigitalEnum.UniversalBayFanSignal19, ref channelModes);
                    break;
                case 20:
                    AddTemperatureConfigurations(calibrationValues, storageBay, InputAnalogEnum.UniversalBayToolIdentification20, InputAnalogEnum.UniversalBayToolTemperatureValue20, OutputDigitalEnum.UniversalBayCoolingSignal20, OutputDigitalEnum.UniversalBayFanSignal20, ref channelModes);
                    break;
                case 21:
                    AddTemperatureConfigurations(calibrationValues, storageBay, InputAnalogEnum.UniversalBayToolIdentification21, InputAnalogEnum.UniversalBayToolTemperatureValue21, OutputDigitalEnum.UniversalBayCoolingSignal21, OutputDigitalEnum.UniversalBayFanSignal21, ref channelModes);
                    break;
                case 22:
                    AddTemperatureConfigurations(calibrationValues, storageBay, InputAnalogEnum.UniversalBayToolIdentification22, InputAnalogEnum.UniversalBayToolTemperatureValue22, OutputDigitalEnum.UniversalBayCoolingSignal22, OutputDigitalEnum.UniversalBayFanSignal22, ref channelModes);
                    break;
                case 23:
                    AddTemperatureConfigurations(calibrationValues, storageBay, InputAnalogEnum.UniversalBayToolIdentification23, InputAnalogEnum.UniversalBayToolTemperatureValue23, OutputDigitalEnum.UniversalBayCoolingSignal23, OutputDigitalEnum.UniversalBayFanSignal23, ref channelModes);
                    break;
                case 24:
                    AddTemperatureConfigurations(calibrationValues, storageBay, InputAnalogEnum.UniversalBayToolIdentification24, InputAnalogEnum.UniversalBayToolTemperatureValue24, OutputDigitalEnum.UniversalBayCoolingSignal24, OutputDigitalEnum.UniversalBayFanSignal24, ref channelModes);
                    break;
                // This is reached when Number + 1 falls outside 1 to 24, which means Number is
                // negative or greater than 23. For example, Number 24 becomes 25 and lands here.
                // So does Number -1, which becomes 0.
                default:
                    // The format argument is the raw zero-based storageBay.Number, not the value
                    // the switch tested. A bay with Number 24 is therefore reported as 24, not 25.
                    // The exception leaves the method before any channel mode is added for this
                    // bay.
                    throw new NotSupportedException(string.Format(o.aff(-86398700), storageBay.Number));
            }
        }
        // Voltron bays follow the same scheme as Universal bays, with the same zero-based
        // numbering, the same limit of 24 and the same exception for out-of-range numbers. They
        // use their own Voltron-prefixed channels. There is no fan-channel check in either of
        // these branches, so the numbered fan signal is always passed as given.
        if (storageBay?.Type == StorageBayType.Voltron)
        {
            // The same one-based mapping as the Universal switch applies here. Number 5 becomes
            // case 6 and selects the ...6 Voltron channels.
            switch (storageBay.Number + 1)
            {
                // Each case keeps all four channels from the same numbered Voltron set. Mixing in
                // a Universal channel or a different suffix would bind one bay to another bay's
                // inputs or outputs.
                case 1:
                    AddTemperatureConfigurations(calibrationValues, storageBay, InputAnalogEnum.VoltronBayToolIdentification1, InputAnalogEnum.VoltronBayToolTemperatureValue1, OutputDigitalEnum.VoltronBayCoolingSignal1, OutputDigitalEnum.VoltronBayFanSignal1, ref channelModes);
                    break;
                case 2:
                    AddTemperatureConfigurations(calibrationValues, storageBay, InputAnalogEnum.VoltronBayToolIdentification2, InputAnalogEnum.VoltronBayToolTemperatureValue2, OutputDigitalEnum.VoltronBayCoolingSignal2, OutputDigitalEnum.VoltronBayFanSignal2, ref channelModes);
                    break;
                case 3:
                    AddTemperatureConfigurations(calibrationValues, storageBay, InputAnalogEnum.VoltronBayToolIdentification3, InputAnalogEnum.VoltronBayToolTemperatureValue3, OutputDigitalEnum.VoltronBayCoolingSignal3, OutputDigitalEnum.VoltronBayFanSignal3, ref channelModes);
                    break;
                case 4:
                    AddTemperatureConfigurations(calibrationValues, storageBay, InputAnalogEnum.VoltronBayToolIdentification4, InputAnalogEnum.VoltronBayToolTemperatureValue4, OutputDigitalEnum.VoltronBayCoolingSignal4, OutputDigitalEnum.VoltronBayFanSignal4, ref channelModes);
                    break;
                case 5:
                    AddTemperatureConfigurations(calibrationValues, storageBay, InputAnalogEnum.VoltronBayToolIdentification5, InputAnalogEnum.VoltronBayToolTemperatureValue5, OutputDigitalEnum.VoltronBayCoolingSignal5, OutputDigitalEnum.VoltronBayFanSignal5, ref channelModes);
                    break;
                case 6:
                    AddTemperatureConfigurations(calibrationValues, storageBay, InputAnalogEnum.VoltronBayToolIdentification6, InputAnalogEnum.VoltronBayToolTemperatureValue6, OutputDigitalEnum.VoltronBayCoolingSignal6, OutputDigitalEnum.VoltronBayFanSignal6, ref channelModes);
                    break;
                case 7:
                    AddTemperatureConfigurations(calibrationValues, storageBay, InputAnalogEnum.VoltronBayToolIdentification7, InputAnalogEnum.VoltronBayToolTemperatureValue7, OutputDigitalEnum.VoltronBayCoolingSignal7, OutputDigitalEnum.VoltronBayFanSignal7, ref channelModes);
                    break;
                case 8:
                    AddTemperatureConfigurations(calibrationValues, storageBay, InputAnalogEnum.VoltronBayToolIdentification8, InputAnalogEnum.VoltronBayToolTemperatureValue8, OutputDigitalEnum.VoltronBayCoolingSignal8, OutputDigitalEnum.VoltronBayFanSignal8, ref channelModes);
                    break;
                case 9:
                    AddTemperatureConfigurations(calibrationValues, storageBay, InputAnalogEnum.VoltronBayToolIdentification9, InputAnalogEnum.VoltronBayToolTemperatureValue9, OutputDigitalEnum.VoltronBayCoolingSignal9, OutputDigitalEnum.VoltronBayFanSignal9, ref channelModes);
                    break;
                case 10:
                    AddTemperatureConfigurations(calibrationValues, storageBay, InputAnalogEnum.VoltronBayToolIdentification10, InputAnalogEnum.VoltronBayToolTemperatureValue10, OutputDigitalEnum.VoltronBayCoolingSignal10, OutputDigitalEnum.VoltronBayFanSignal10, ref channelModes);
                    break;
                case 11:
                    AddTemperatureConfigurations(calibrationValues, storageBay, InputAnalogEnum.VoltronBayToolIdentification11, InputAnalogEnum.VoltronBayToolTemperatureValue11, OutputDigitalEnum.VoltronBayCoolingSignal11, OutputDigitalEnum.VoltronBayFanSignal11, ref channelModes);
                    break;
                case 12:
                    AddTemperatureConfigurations(calibrationValues, storageBay, InputAnalogEnum.VoltronBayToolIdentification12, InputAnalogEnum.VoltronBayToolTemperatureValue12, OutputDigitalEnum.VoltronBayCoolingSignal12, OutputDigitalEnum.VoltronBayFanSignal12, ref channelModes);
                    break;
                case 13:
                    AddTemperatureConfigurations(calibrationValues, storageBay, InputAnalogEnum.VoltronBayToolIdentification13, InputAnalogEnum.VoltronBayToolTemperatureValue13, OutputDigitalEnum.VoltronBayCoolingSignal13, OutputDigitalEnum.VoltronBayFanSignal13, ref channelModes);
                    break;
                case 14:
                    AddTemperatureConfigurations(calibrationValues, storageBay, InputAnalogEnum.VoltronBayToolIdentification14, InputAnalogEnum.VoltronBayToolTemperatureValue14, OutputDigitalEnum.VoltronBayCoolingSignal14, OutputDigitalEnum.VoltronBayFanSignal14, ref channelModes);
                    break;
                case 15:
                    AddTemperatureConfigurations(calibrationValues, storageBay, InputAnalogEnum.VoltronBayToolIdentification15, InputAnalogEnum.VoltronBayToolTemperatureValue15, OutputDigitalEnum.VoltronBayCoolingSignal15, OutputDigitalEnum.VoltronBayFanSignal15, ref channelModes);
                    break;
                case 16:
                    AddTemperatureConfigurations(calibrationValues, storageBay, InputAnalogEnum.VoltronBayToolIdentification16, InputAnalogEnum.VoltronBayToolTemperatureValue16, OutputDigitalEnum.VoltronBayCoolingSignal16, OutputDigitalEnum.VoltronBayFanSignal16, ref channelModes);
                    break;
                case 17:
                    AddTemperatureConfigurations(calibrationValues, storageBay, InputAnalogEnum.VoltronBayToolIdentification17, InputAnalogEnum.VoltronBayToolTemperatureValue17, OutputDigitalEnum.VoltronBayCoolingSignal17, OutputDigitalEnum.VoltronBayFanSignal17, ref channelModes);
                    break;
                case 18:
                    AddTemperatureConfigurations(calibrationValues, storageBay, InputAnalogEnum.VoltronBayToolIdentification18, InputAnalogEnum.VoltronBayToolTemperatureValue18, OutputDigitalEnum.VoltronBayCoolingSignal18, OutputDigitalEnum.VoltronBayFanSignal18, ref channelModes);
                    break;
                case 19:
                    AddTemperatureConfigurations(calibrationValues, storageBay, InputAnalogEnum.VoltronBayToolIdentification19, InputAnalogEnum.VoltronBayToolTemperatureValue19, OutputDigitalEnum.VoltronBayCoolingSignal19, OutputDigitalEnum.VoltronBayFanSignal19, ref channelModes);
                    break;
                case 20:
                    AddTemperatureConfigurations(calibrationValues, storageBay, InputAnalogEnum.VoltronBayToolIdentification20, InputAnalogEnum.VoltronBayToolTemperatureValue20, OutputDigitalEnum.VoltronBayCoolingSignal20, OutputDigitalEnum.VoltronBayFanSignal20, ref channelModes);
                    break;
                case 21:
                    AddTemperatureConfigurations(calibrationValues, storageBay, InputAnalogEnum.VoltronBayToolIdentification21, InputAnalogEnum.VoltronBayToolTemperatureValue21, OutputDigitalEnum.VoltronBayCoolingSignal21, OutputDigitalEnum.VoltronBayFanSignal21, ref channelModes);
                    break;
                case 22:
                    AddTemperatureConfigurations(calibrationValues, storageBay, InputAnalogEnum.VoltronBayToolIdentification22, InputAnalogEnum.VoltronBayToolTemperatureValue22, OutputDigitalEnum.VoltronBayCoolingSignal22, OutputDigitalEnum.VoltronBayFanSignal22, ref channelModes);
                    break;
                case 23:
                    AddTemperatureConfigurations(calibrationValues, storageBay, InputAnalogEnum.VoltronBayToolIdentification23, InputAnalogEnum.VoltronBayToolTemperatureValue23, OutputDigitalEnum.VoltronBayCoolingSignal23, OutputDigitalEnum.VoltronBayFanSignal23, ref channelModes);
                    break;
                case 24:
                    AddTemperatureConfigurations(calibrationValues, storageBay, InputAnalogEnum.VoltronBayToolIdentification24, InputAnalogEnum.VoltronBayToolTemperatureValue24, OutputDigitalEnum.VoltronBayCoolingSignal24, OutputDigitalEnum.VoltronBayFanSignal24, ref channelModes);
                    break;
                // Negative numbers and numbers above 23 end here, exactly as in the Universal
                // switch.
                default:
                    // This uses its own format constant, different from the Universal branch's,
                    // and likewise reports the zero-based Number. No channel mode is added for the
                    // bay before the exception is thrown.
                    throw new NotSupportedException(string.Format(o.aff(-86398626), storageBay.Number));
            }
        }
    }

    /// <summary>
    /// Uses the same four robot tool lines as AddRobotToolChannelModes but calls agw instead of
    /// AddTemperatureConfigurations. Callers pick between the two by method, not by any flag.
    /// </summary>
    public static void ApplyRobotToolChannelModes(CalibrationValues calibrationValues, PhysicalObject tool, ref List<TemperatureChannelMode> channelModes)
    {
        // The same six arguments in the same slot order as AddRobotToolChannelModes go to agw, so
        // the two entry points can only differ in what agw and AddTemperatureConfigurations do
        // with them. The tool is neither type-checked nor null-checked here and is passed straight
        // through.
        agw(calibrationValues, tool, InputAnalogEnum.RobotToolIdentification, InputAnalogEnum.RobotToolTemperatureValue, OutputDigitalEnum.RobotToolHeatingCoolingSignal, OutputDigitalEnum.RobotToolFanSignal, ref channelModes);
    }

    /// <summary>
    /// The robot tool has one fixed channel set, with no number to map and no Type check, unlike
    /// the bay method above. Neither tool nor calibrationValues is read here, so any null-handling
    /// falls to AddTemperatureConfigurations.
    /// </summary>
    public static void AddRobotToolChannelModes(CalibrationValues calibrationValues, PhysicalObject tool, ref List<TemperatureChannelMode> channelModes)
    {
        // The cooling slot receives RobotToolHeatingCoolingSignal, where the bay calls pass a
        // cooling signal, and the fan slot always receives RobotToolFanSignal. Unlike the Cooling
        // bay path, there is no calibration check that falls back when the fan output is missing.
        AddTemperatureConfigurations(calibrationValues, tool, InputAnalogEnum.RobotToolIdentification, InputAnalogEnum.RobotToolTemperatureValue, OutputDigitalEnum.RobotToolHeatingCoolingSignal, OutputDigitalEnum.RobotToolFanSignal, ref channelModes);
    }
}

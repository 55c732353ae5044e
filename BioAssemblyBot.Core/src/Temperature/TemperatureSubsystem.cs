/*
 * Matches one temperature storage bay to the GPIO channels that identify its tool, read its
 * temperature and drive its heater and fan. It then passes those channels, the calibration values
 * and the bay to AddTemperatureConfigurations, together with the caller's channel-mode list by
 * reference. A heating bay has one fixed channel set, and its fan channel depends on whether
 * calibration has a fan output. Universal and Voltron bays pick one of 24 numbered channel sets
 * from the bay number. The method returns nothing, so its only result is the state of the shared
 * list, or a NotSupportedException for a universal or Voltron number it cannot map.
 */
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.Calibration.Gpio;
using BioAssemblyBot.Core.Physical;
using System;
using System.Collections.Generic;

namespace BioAssemblyBot.Core.Temperature
{
    internal static partial class TemperatureSubsystem
    {
        /// <summary>
        /// Method to add the channel modes of a bay by checking its channels against the GPIO calibration.
        /// </summary>
        public static void checkBay(CalibrationValues cv, TemperatureStorageBay bay, ref List<TemperatureChannelMode> channelModes)
        {
            // A null bay makes every type test below false, so nothing is added and nothing is
            // thrown. Only the Heating, Universal and Voltron types add channel modes; any other
            // bay type leaves the list unchanged without an error.
            if (bay?.Type == StorageBayType.Heating)
            {
                // A calibrated heating-bay fan output gives the fan its own channel. Without one,
                // the heating signal is passed in the fan position as well, so one heating bay
                // always supplies a fan argument.
                if (cv.Channels.OutputDigital(OutputDigitalEnum.HeatingBayFanSignal, false) != null) //Check to see if it is fan enabled
                {
                    // The arguments go in the order identification, temperature, heating, fan, and
                    // every call below keeps that order. Swapping two of them would pair a bay's
                    // reading with another bay's output.
                    ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(cv, bay, InputAnalogEnum.HeatingBayToolIdentification, InputAnalogEnum.HeatingBayToolTemperatureValue, OutputDigitalEnum.HeatingBaySignal, OutputDigitalEnum.HeatingBayFanSignal, ref channelModes);
                }
                else
                {
                    // The heating signal fills both the heating and fan positions here because no
                    // separate fan channel is calibrated.
                    ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(cv, bay, InputAnalogEnum.HeatingBayToolIdentification, InputAnalogEnum.HeatingBayToolTemperatureValue, OutputDigitalEnum.HeatingBaySignal, OutputDigitalEnum.HeatingBaySignal, ref channelModes);
                }
            }

            // Bay type holds a single value, so at most one of these three blocks runs for a given
            // bay, even though they are separate ifs rather than else-ifs.
            if (bay?.Type == StorageBayType.Universal)
            {
                // Bay numbers are zero-based, while the channel names are numbered from 1.
                // Bay.Number 0 lands in case 1 and uses the channels ending in 1, and Bay.Number
                // 23 lands in case 24. Any number outside 0 to 23, including negatives, falls
                // through to default.
                switch (bay.Number + 1) //+1 to compensate for 0-23 system
                {
                    // In every case, all four channels must carry the same slot suffix as the case
                    // label. A mixed suffix would read one bay and drive another.
                    case 1:
                        // Reaching this call means the bay is non-null and universal, because the
                        // null-conditional test above can only give Universal for a real bay, so
                        // bay.Number needs no further null check. Slot 1 is Bay.Number 0. Unlike
                        // the heating branch, this branch reads nothing from cv and only forwards
                        // it with the bay and the slot's four channels.
                        ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(cv, bay, InputAnalogEnum.UniversalBayToolIdentification1, InputAnalogEnum.UniversalBayToolTemperatureValue1, OutputDigitalEnum.UniversalBayHeatingSignal1, OutputDigitalEnum.UniversalBayFanSignal1, ref channelModes);
                        // C# does not let a non-empty case run on into the next one, so every call
                        // ends with break. Deleting one is a compile error rather than a silent
                        // run into the next slot's channels.
                        break;
                    case 2:
                        // Bay.Number 1 gives switch value 2, so the second universal bay is read
                        // and driven through the channels with suffix 2.
                        ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(cv, bay, InputAnalogEnum.UniversalBayToolIdentification2, InputAnalogEnum.UniversalBayToolTemperatureValue2, OutputDigitalEnum.UniversalBayHeatingSignal2, OutputDigitalEnum.UniversalBayFanSignal2, ref channelModes);
                        break;
                    case 3:
                        // channelModes is forwarded by ref from checkBay's own ref parameter, so
                        // if the extension replaces the list instead of adding to it, the caller's
                        // variable holds the replacement as well.
                        ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(cv, bay, InputAnalogEnum.UniversalBayToolIdentification3, InputAnalogEnum.UniversalBayToolTemperatureValue3, OutputDigitalEnum.UniversalBayHeatingSignal3, OutputDigitalEnum.UniversalBayFanSignal3, ref channelModes);
                        break;
                    case 4:
                        // Bay.Number 3 reaches this case. The switch value bay.Number + 1 is
                        // computed once, before any label is compared.
                        ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(cv, bay, InputAnalogEnum.UniversalBayToolIdentification4, InputAnalogEnum.UniversalBayToolTemperatureValue4, OutputDigitalEnum.UniversalBayHeatingSignal4, OutputDigitalEnum.UniversalBayFanSignal4, ref channelModes);
                        break;
                    case 5:
                        // Only the four channel names differ between cases. cv, bay and
                        // channelModes are the same three arguments in every case of this switch.
                        ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(cv, bay, InputAnalogEnum.UniversalBayToolIdentification5, InputAnalogEnum.UniversalBayToolTemperatureValue5, OutputDigitalEnum.UniversalBayHeatingSignal5, OutputDigitalEnum.UniversalBayFanSignal5, ref channelModes);
                        break;
                    case 6:
                        // An exception thrown by the extension for this slot is not caught here
                        // and goes straight up to checkBay's caller, the same as the default
                        // case's NotSupportedException.
                        ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(cv, bay, InputAnalogEnum.UniversalBayToolIdentification6, InputAnalogEnum.UniversalBayToolTemperatureValue6, OutputDigitalEnum.UniversalBayHeatingSignal6, OutputDigitalEnum.UniversalBayFanSignal6, ref channelModes);
                        break;
                    case 7:
                        // Bay.Number 6 lands here. Case labels must be distinct constants, so a
                        // label duplicated while copying a case fails to compile instead of hiding
                        // a slot.
                        ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(cv, bay, InputAnalogEnum.UniversalBayToolIdentification7, InputAnalogEnum.UniversalBayToolTemperatureValue7, OutputDigitalEnum.UniversalBayHeatingSignal7, OutputDigitalEnum.UniversalBayFanSignal7, ref channelModes);
                        break;
                    case 8:
                        // Bay.Number 7 gives switch value 8, which selects the eighth
                        // identification, temperature, heating and fan channels.
                        ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(cv, bay, InputAnalogEnum.UniversalBayToolIdentification8, InputAnalogEnum.UniversalBayToolTemperatureValue8, OutputDigitalEnum.UniversalBayHeatingSignal8, OutputDigitalEnum.UniversalBayFanSignal8, ref channelModes);
                        break;
                    case 9:
                        // Bay.Number 8 uses suffix 9. Label order does not change how the switch
                        // matches, but ascending cases make a skipped or doubled suffix easy to
                        // spot.
                        ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(cv, bay, InputAnalogEnum.UniversalBayToolIdentification9, InputAnalogEnum.UniversalBayToolTemperatureValue9, OutputDigitalEnum.UniversalBayHeatingSignal9, OutputDigitalEnum.UniversalBayFanSignal9, ref channelModes);
                        break;
                    case 10:
                        // The suffix has two digits from this case on. Case 10, for Bay.Number 9,
                        // must use the channels ending in 10, not those ending in 1.
                        ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(cv, bay, InputAnalogEnum.UniversalBayToolIdentification10, InputAnalogEnum.UniversalBayToolTemperatureValue10, OutputDigitalEnum.UniversalBayHeatingSignal10, OutputDigitalEnum.UniversalBayFanSignal10, ref channelModes);
                        break;
                    case 11:
                        ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(cv, bay, InputAnalogEnum.UniversalBayToolIdentification11, InputAnalogEnum.UniversalBayToolTemperatureValue11, OutputDigitalEnum.UniversalBayHeatingSignal11, OutputDigitalEnum.UniversalBayFanSignal11, ref channelModes);
                        break;
                    case 12:
                        // Bay.Number 11 gives switch value 12, the midpoint of the 24 universal
                        // slots.
                        ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(cv, bay, InputAnalogEnum.UniversalBayToolIdentification12, InputAnalogEnum.UniversalBayToolTemperatureValue12, OutputDigitalEnum.UniversalBayHeatingSignal12, OutputDigitalEnum.UniversalBayFanSignal12, ref channelModes);
                        break;
                    case 13:
                        // Bay.Number 12 gives switch value 13. Every channel name in this call
                        // must end in 13, including the fan signal in the last position.
                        ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(cv, bay, InputAnalogEnum.UniversalBayToolIdentification13, InputAnalogEnum.UniversalBayToolTemperatureValue13, OutputDigitalEnum.UniversalBayHeatingSignal13, OutputDigitalEnum.UniversalBayFanSignal13, ref channelModes);
                        break;
                    case 14:
                        ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(cv, bay, InputAnalogEnum.UniversalBayToolIdentification14, InputAnalogEnum.UniversalBayToolTemperatureValue14, OutputDigitalEnum.UniversalBayHeatingSignal14, OutputDigitalEnum.UniversalBayFanSignal14, ref channelModes);
                        break;
                    case 15:
                        ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(cv, bay, InputAnalogEnum.UniversalBayToolIdentification15, InputAnalogEnum.UniversalBayToolTemperatureValue15, OutputDigitalEnum.UniversalBayHeatingSignal15, OutputDigitalEnum.UniversalBayFanSignal15, ref channelModes);
                        break;
                    case 16:
                        // There is no fan check here, unlike the heating branch. Every universal
                        // slot passes its own fan channel whether or not calibration has that
                        // output.
                        ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(cv, bay, InputAnalogEnum.UniversalBayToolIdentification16, InputAnalogEnum.UniversalBayToolTemperatureValue16, OutputDigitalEnum.UniversalBayHeatingSignal16, OutputDigitalEnum.UniversalBayFanSignal16, ref channelModes);
                        break;
                    case 17:
                        ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(cv, bay, InputAnalogEnum.UniversalBayToolIdentification17, InputAnalogEnum.UniversalBayToolTemperatureValue17, OutputDigitalEnum.UniversalBayHeatingSignal17, OutputDigitalEnum.UniversalBayFanSignal17, ref channelModes);
                        break;
                    case 18:
                        // Bay.Number 17 gives switch value 18, so this bay uses the eighteenth
                        // universal channel set.
                        ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(cv, bay, InputAnalogEnum.UniversalBayToolIdentification18, InputAnalogEnum.UniversalBayToolTemperatureValue18, OutputDigitalEnum.UniversalBayHeatingSignal18, OutputDigitalEnum.UniversalBayFanSignal18, ref channelModes);
                        break;
                    case 19:
                        ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(cv, bay, InputAnalogEnum.UniversalBayToolIdentification19, InputAnalogEnum.UniversalBayToolTemperatureValue19, OutputDigitalEnum.UniversalBayHeatingSignal19, OutputDigitalEnum.UniversalBayFanSignal19, ref channelModes);
                        break;
                    case 20:
                        ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(cv, bay, InputAnalogEnum.UniversalBayToolIdentification20, InputAnalogEnum.UniversalBayToolTemperatureValue20, OutputDigitalEnum.UniversalBayHeatingSignal20, OutputDigitalEnum.UniversalBayFanSignal20, ref channelModes);
                        break;
                    case 21:
                        // Bay.Number 20 gives switch value 21. A slip to suffix 12 here would
                        // still compile, because both names exist in the same enums, but it would
                        // drive another bay.
                        ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(cv, bay, InputAnalogEnum.UniversalBayToolIdentification21, InputAnalogEnum.UniversalBayToolTemperatureValue21, OutputDigitalEnum.UniversalBayHeatingSignal21, OutputDigitalEnum.UniversalBayFanSignal21, ref channelModes);
                        break;
                    case 22:
                        // Bay.Number 21 gives switch value 22.
                        ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(cv, bay, InputAnalogEnum.UniversalBayToolIdentification22, InputAnalogEnum.UniversalBayToolTemperatureValue22, OutputDigitalEnum.UniversalBayHeatingSignal22, OutputDigitalEnum.UniversalBayFanSignal22, ref channelModes);
                        break;
                    case 23:
                        ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(cv, bay, InputAnalogEnum.UniversalBayToolIdentification23, InputAnalogEnum.UniversalBayToolTemperatureValue23, OutputDigitalEnum.UniversalBayHeatingSignal23, OutputDigitalEnum.UniversalBayFanSignal23, ref channelModes);
                        break;
                    case 24:
                        // Case 24 is the highest universal slot, for Bay.Number 23. A bay numbered
                        // 24 needs a case 25 with channels ending in 25, and without one that bay
                        // throws in default.
                        ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(cv, bay, InputAnalogEnum.UniversalBayToolIdentification24, InputAnalogEnum.UniversalBayToolTemperatureValue24, OutputDigitalEnum.UniversalBayHeatingSignal24, OutputDigitalEnum.UniversalBayFanSignal24, ref channelModes);
                        // After this break, control leaves the switch. The Voltron test that
                        // follows is false for a universal bay, so the method returns with the
                        // list as the extension left it.
                        break;
                    // If Number is int.MaxValue, adding 1 wraps to int.MinValue in the default
                    // unchecked context, so that bay also ends up here and throws.
                    default:
                        // The message reports the zero-based Bay.Number, not the case value. An
                        // unsupported bay 24 is reported as 24, not 25. The exception is raised
                        // before any channel mode is added for this bay, but entries already in
                        // the list stay in place.
                        throw new NotSupportedException(string.Format("Do not know how to determine the channel for universal bay {0}.", bay.Number));
                }
            }

            // Voltron bays follow the same zero-based slot mapping as universal bays, through a
            // separate set of channels.
            if (bay?.Type == StorageBayType.Voltron)
            {
                // Bay.Number 0 to 23 maps to cases 1 to 24, so Bay.Number 5 uses the channels
                // ending in 6. Values outside that range reach default and throw.
                switch (bay.Number + 1) //+1 to compensate for 0-23 system
                {
                    // Each case must use the Voltron channels with the matching suffix, in the
                    // same argument order as the universal cases.
                    case 1:
                        // A Voltron bay numbered 0 uses the Voltron channels ending in 1 and never
                        // the universal ones, so the same Bay.Number selects different channels
                        // depending on the bay type. The bay is known to be non-null here for the
                        // same reason as in the universal branch.
                        ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(cv, bay, InputAnalogEnum.VoltronBayToolIdentification1, InputAnalogEnum.VoltronBayToolTemperatureValue1, OutputDigitalEnum.VoltronBayHeatingSignal1, OutputDigitalEnum.VoltronBayFanSignal1, ref channelModes);
                        // No code follows the Voltron block, so this break ends the switch and the
                        // method returns right after the extension call.
                        break;
                    case 2:
                        // Bay.Number 1 gives switch value 2 and the Voltron channels with suffix
                        // 2.
                        ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(cv, bay, InputAnalogEnum.VoltronBayToolIdentification2, InputAnalogEnum.VoltronBayToolTemperatureValue2, OutputDigitalEnum.VoltronBayHeatingSignal2, OutputDigitalEnum.VoltronBayFanSignal2, ref channelModes);
                        break;
                    case 3:
                        ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(cv, bay, InputAnalogEnum.VoltronBayToolIdentification3, InputAnalogEnum.VoltronBayToolTemperatureValue3, OutputDigitalEnum.VoltronBayHeatingSignal3, OutputDigitalEnum.VoltronBayFanSignal3, ref channelModes);
                        break;
                    case 4:
                        ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(cv, bay, InputAnalogEnum.VoltronBayToolIdentification4, InputAnalogEnum.VoltronBayToolTemperatureValue4, OutputDigitalEnum.VoltronBayHeatingSignal4, OutputDigitalEnum.VoltronBayFanSignal4, ref channelModes);
                        break;
                    case 5:
                        // Bay.Number 4 gives switch value 5. A Universal channel name put into
                        // this switch would compile, since both sets belong to the same enums, but
                        // it would drive a universal slot for a Voltron bay.
                        ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(cv, bay, InputAnalogEnum.VoltronBayToolIdentification5, InputAnalogEnum.VoltronBayToolTemperatureValue5, OutputDigitalEnum.VoltronBayHeatingSignal5, OutputDigitalEnum.VoltronBayFanSignal5, ref channelModes);
                        break;
                    case 6:
                        // As in the universal switch, the fan channel is passed for every slot
                        // without any calibration lookup, and cv is forwarded without being read.
                        ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(cv, bay, InputAnalogEnum.VoltronBayToolIdentification6, InputAnalogEnum.VoltronBayToolTemperatureValue6, OutputDigitalEnum.VoltronBayHeatingSignal6, OutputDigitalEnum.VoltronBayFanSignal6, ref channelModes);
                        break;
                    case 7:
                        ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(cv, bay, InputAnalogEnum.VoltronBayToolIdentification7, InputAnalogEnum.VoltronBayToolTemperatureValue7, OutputDigitalEnum.VoltronBayHeatingSignal7, OutputDigitalEnum.VoltronBayFanSignal7, ref channelModes);
                        break;
                    case 8:
                        ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(cv, bay, InputAnalogEnum.VoltronBayToolIdentification8, InputAnalogEnum.VoltronBayToolTemperatureValue8, OutputDigitalEnum.VoltronBayHeatingSignal8, OutputDigitalEnum.VoltronBayFanSignal8, ref channelModes);
                        break;
                    case 9:
                        ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(cv, bay, InputAnalogEnum.VoltronBayToolIdentification9, InputAnalogEnum.VoltronBayToolTemperatureValue9, OutputDigitalEnum.VoltronBayHeatingSignal9, OutputDigitalEnum.VoltronBayFanSignal9, ref channelModes);
                        break;
                    case 10:
                        // Bay.Number 9 gives switch value 10, the first two-digit Voltron suffix.
                        ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(cv, bay, InputAnalogEnum.VoltronBayToolIdentification10, InputAnalogEnum.VoltronBayToolTemperatureValue10, OutputDigitalEnum.VoltronBayHeatingSignal10, OutputDigitalEnum.VoltronBayFanSignal10, ref channelModes);
                        break;
                    case 11:
                        ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(cv, bay, InputAnalogEnum.VoltronBayToolIdentification11, InputAnalogEnum.VoltronBayToolTemperatureValue11, OutputDigitalEnum.VoltronBayHeatingSignal11, OutputDigitalEnum.VoltronBayFanSignal11, ref channelModes);
                        break;
                    case 12:
                        ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(cv, bay, InputAnalogEnum.VoltronBayToolIdentification12, InputAnalogEnum.VoltronBayToolTemperatureValue12, OutputDigitalEnum.VoltronBayHeatingSignal12, OutputDigitalEnum.VoltronBayFanSignal12, ref channelModes);
                        break;
                    case 13:
                        ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(cv, bay, InputAnalogEnum.VoltronBayToolIdentification13, InputAnalogEnum.VoltronBayToolTemperatureValue13, OutputDigitalEnum.VoltronBayHeatingSignal13, OutputDigitalEnum.VoltronBayFanSignal13, ref channelModes);
                        break;
                    case 14:
                        // Bay.Number 13 gives switch value 14, so this bay uses the fourteenth
                        // Voltron channel set.
                        ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(cv, bay, InputAnalogEnum.VoltronBayToolIdentification14, InputAnalogEnum.VoltronBayToolTemperatureValue14, OutputDigitalEnum.VoltronBayHeatingSignal14, OutputDigitalEnum.VoltronBayFanSignal14, ref channelModes);
                        break;
                    case 15:
                        ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(cv, bay, InputAnalogEnum.VoltronBayToolIdentification15, InputAnalogEnum.VoltronBayToolTemperatureValue15, OutputDigitalEnum.VoltronBayHeatingSignal15, OutputDigitalEnum.VoltronBayFanSignal15, ref channelModes);
                        break;
                    case 16:
                        // Bay.Number 15 gives switch value 16. All four Voltron names here must
                        // end in 16 and keep the identification, temperature, heating, fan order.
                        ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(cv, bay, InputAnalogEnum.VoltronBayToolIdentification16, InputAnalogEnum.VoltronBayToolTemperatureValue16, OutputDigitalEnum.VoltronBayHeatingSignal16, OutputDigitalEnum.VoltronBayFanSignal16, ref channelModes);
                        break;
                    case 17:
                        ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(cv, bay, InputAnalogEnum.VoltronBayToolIdentification17, InputAnalogEnum.VoltronBayToolTemperatureValue17, OutputDigitalEnum.VoltronBayHeatingSignal17, OutputDigitalEnum.VoltronBayFanSignal17, ref channelModes);
                        break;
                    case 18:
                        // Bay.Number 17 gives switch value 18.
                        ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(cv, bay, InputAnalogEnum.VoltronBayToolIdentification18, InputAnalogEnum.VoltronBayToolTemperatureValue18, OutputDigitalEnum.VoltronBayHeatingSignal18, OutputDigitalEnum.VoltronBayFanSignal18, ref channelModes);
                        break;
                    case 19:
                        ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(cv, bay, InputAnalogEnum.VoltronBayToolIdentification19, InputAnalogEnum.VoltronBayToolTemperatureValue19, OutputDigitalEnum.VoltronBayHeatingSignal19, OutputDigitalEnum.VoltronBayFanSignal19, ref channelModes);
                        break;
                    case 20:
                        // Bay.Number 19 gives switch value 20.
                        ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(cv, bay, InputAnalogEnum.VoltronBayToolIdentification20, InputAnalogEnum.VoltronBayToolTemperatureValue20, OutputDigitalEnum.VoltronBayHeatingSignal20, OutputDigitalEnum.VoltronBayFanSignal20, ref channelModes);
                        break;
                    case 21:
                        ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(cv, bay, InputAnalogEnum.VoltronBayToolIdentification21, InputAnalogEnum.VoltronBayToolTemperatureValue21, OutputDigitalEnum.VoltronBayHeatingSignal21, OutputDigitalEnum.VoltronBayFanSignal21, ref channelModes);
                        break;
                    case 22:
                        // Bay.Number 21 gives switch value 22.
                        ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(cv, bay, InputAnalogEnum.VoltronBayToolIdentification22, InputAnalogEnum.VoltronBayToolTemperatureValue22, OutputDigitalEnum.VoltronBayHeatingSignal22, OutputDigitalEnum.VoltronBayFanSignal22, ref channelModes);
                        break;
                    case 23:
                        ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(cv, bay, InputAnalogEnum.VoltronBayToolIdentification23, InputAnalogEnum.VoltronBayToolTemperatureValue23, OutputDigitalEnum.VoltronBayHeatingSignal23, OutputDigitalEnum.VoltronBayFanSignal23, ref channelModes);
                        break;
                    case 24:
                        // Case 24, for Bay.Number 23, is the last Voltron slot. Bay.Number 24 or
                        // any negative number falls to default instead.
                        ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(cv, bay, InputAnalogEnum.VoltronBayToolIdentification24, InputAnalogEnum.VoltronBayToolTemperatureValue24, OutputDigitalEnum.VoltronBayHeatingSignal24, OutputDigitalEnum.VoltronBayFanSignal24, ref channelModes);
                        // Once this break runs, checkBay is done. Because it returns void, its
                        // only output is what channelModes holds after the extension call.
                        break;
                    // The same wrap-around applies here: Number int.MaxValue becomes int.MinValue
                    // after adding 1, so it reaches this default and throws.
                    default:
                        // As in the universal branch, the message shows the zero-based number and
                        // the list gets no entry for this bay.
                        throw new NotSupportedException(string.Format("Do not know how to determine the channel for voltron bay {0}.", bay.Number));
                }
            }
        }
    }
}

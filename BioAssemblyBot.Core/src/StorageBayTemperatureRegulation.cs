/*
 * Builds up a list of temperature channel modes for one storage bay by choosing which calibrated
 * input and output channels belong to it. The method reads the bay's Type and, for universal and
 * Voltron bays, its zero-based Number. It then forwards four channel identifiers to
 * SetBayChannelModes, in this order: tool identification input, temperature input, heating output
 * and fan output. The shared mode list goes along with them. Heating bays have a single fixed
 * channel set, while universal and Voltron bays each pick one of 24 numbered sets. The list is
 * passed by ref through the whole chain, so modes from earlier calls stay in the same list the
 * caller holds.
 */
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.Calibration.Gpio;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Temperature;
using System;
using System.Collections.Generic;

namespace BioAssemblyBot.Core {
    // Temperature Regulation

    internal static partial class StorageBayTemperatureRegulation {
        /// <summary>
        /// Switch a <see cref="StorageBay"/> to a heating mode. A <see cref="CalibrationGpioChannels"/> contains, for
        /// each <see cref="Gpio{ChannelEnum}"/> channel, the analog or digital input (or output) channel that the
        /// logical channel is connected to. This method picks the tool identification, temperature, heating and fan
        /// channels that belong to the bay and hands them on.
        /// </summary>
        ///
        /// <param name="calibration">Contains the mapping of logical to physical in/out channels.</param>
        /// <param name="storageBay">
        /// The <see cref="StorageBay"/> in question. May be <see langword="null"/> (obviously no action taken then).
        /// </param>
        /// <param name="parameters">The channel modes collected so far.</param>
        public static void UpdateStorageBayChannelModes(
                   Calibration.CalibrationValues calibration,
                   TemperatureStorageBay storageBay,
                   ref List<TemperatureChannelMode> parameters) {
            // When storageBay is null, the null-conditional access yields null, which never equals
            // StorageBayType.Heating. The two later checks behave the same way, so a null bay
            // leaves parameters untouched and throws nothing. The three checks are separate ifs
            // rather than else-if chains. A bay whose Type is none of Heating, Universal or
            // Voltron passes all three and adds nothing. Heating bays ignore Number entirely,
            // because only one set of heating-bay channels exists.
            if (storageBay?.Type == StorageBayType.Heating) {
                // The Fan-out signal has been separated from the Heat-out signal on this one machine.
                if (calibration.Channels.OutputDigital(OutputDigitalEnum.HeatingBayFanSignal, false) != null) {
                    // The calibration returned a non-null channel for HeatingBayFanSignal, so the
                    // fan slot gets that separate output and heating and fan are passed as two
                    // different channels. The identification and temperature inputs are the same
                    // in both branches; only the fan argument differs.
                    SetBayChannelModes(calibration, storageBay, InputAnalogEnum.HeatingBayToolIdentification, InputAnalogEnum.HeatingBayToolTemperatureValue, OutputDigitalEnum.HeatingBaySignal, OutputDigitalEnum.HeatingBayFanSignal, ref parameters);
                }
                else {
                    // No fan channel came back from the calibration, so HeatingBaySignal is passed
                    // in both the heating slot and the fan slot. Whatever the fan role would drive
                    // therefore lands on the same output as heating. Calibrations without the
                    // separate fan mapping still get a complete four-channel call this way.
                    SetBayChannelModes(calibration, storageBay, InputAnalogEnum.HeatingBayToolIdentification, InputAnalogEnum.HeatingBayToolTemperatureValue, OutputDigitalEnum.HeatingBaySignal, OutputDigitalEnum.HeatingBaySignal, ref parameters);
                }
            }

            // Universal bays choose their channel set by number. In every case, all four
            // identifiers carry the same numeric suffix, and they keep the same order:
            // identification, temperature, heating, fan.
            if (storageBay?.Type == StorageBayType.Universal) {
                // Number is zero-based while the enum suffixes start at 1, hence the + 1. A bay
                // with Number 0 lands in case 1 and uses the channels ending in 1; Number 23 lands
                // in case 24. Only Numbers 0 through 23 reach a SetBayChannelModes call.
                switch (storageBay.Number + 1) {
                    case 1:
                        // The arguments are positional, and both inputs share InputAnalogEnum
                        // while both outputs share OutputDigitalEnum. Swapping the identification
                        // and temperature inputs, or the heating and fan outputs, would still
                        // compile but would attach each channel to the wrong role.
                        SetBayChannelModes(calibration, storageBay, InputAnalogEnum.UniversalBayToolIdentification1, InputAnalogEnum.UniversalBayToolTemperatureValue1, OutputDigitalEnum.UniversalBayHeatingSignal1, OutputDigitalEnum.UniversalBayFanSignal1, ref parameters);
                        break;
                    case 2:
                        SetBayChannelModes(calibration, storageBay, InputAnalogEnum.UniversalBayToolIdentification2, InputAnalogEnum.UniversalBayToolTemperatureValue2, OutputDigitalEnum.UniversalBayHeatingSignal2, OutputDigitalEnum.UniversalBayFanSignal2, ref parameters);
                        break;
                    case 3:
                        SetBayChannelModes(calibration, storageBay, InputAnalogEnum.UniversalBayToolIdentification3, InputAnalogEnum.UniversalBayToolTemperatureValue3, OutputDigitalEnum.UniversalBayHeatingSignal3, OutputDigitalEnum.UniversalBayFanSignal3, ref parameters);
                        break;
                    case 4:
                        SetBayChannelModes(calibration, storageBay, InputAnalogEnum.UniversalBayToolIdentification4, InputAnalogEnum.UniversalBayToolTemperatureValue4, OutputDigitalEnum.UniversalBayHeatingSignal4, OutputDigitalEnum.UniversalBayFanSignal4, ref parameters);
                        break;
                    case 5:
                        SetBayChannelModes(calibration, storageBay, InputAnalogEnum.UniversalBayToolIdentification5, InputAnalogEnum.UniversalBayToolTemperatureValue5, OutputDigitalEnum.UniversalBayHeatingSignal5, OutputDigitalEnum.UniversalBayFanSignal5, ref parameters);
                        break;
                    case 6:
                        SetBayChannelModes(calibration, storageBay, InputAnalogEnum.UniversalBayToolIdentification6, InputAnalogEnum.UniversalBayToolTemperatureValue6, OutputDigitalEnum.UniversalBayHeatingSignal6, OutputDigitalEnum.UniversalBayFanSignal6, ref parameters);
                        break;
                    case 7:
                        SetBayChannelModes(calibration, storageBay, InputAnalogEnum.UniversalBayToolIdentification7, InputAnalogEnum.UniversalBayToolTemperatureValue7, OutputDigitalEnum.UniversalBayHeatingSignal7, OutputDigitalEnum.UniversalBayFanSignal7, ref parameters);
                        break;
                    // Each case follows the same rule, where Number n uses the channels with
                    // suffix n + 1. Here Number 7 selects the identification, temperature, heating
                    // and fan channels ending in 8.
                    case 8:
                        SetBayChannelModes(calibration, storageBay, InputAnalogEnum.UniversalBayToolIdentification8, InputAnalogEnum.UniversalBayToolTemperatureValue8, OutputDigitalEnum.UniversalBayHeatingSignal8, OutputDigitalEnum.UniversalBayFanSignal8, ref parameters);
                        break;
                    case 9:
                        SetBayChannelModes(calibration, storageBay, InputAnalogEnum.UniversalBayToolIdentification9, InputAnalogEnum.UniversalBayToolTemperatureValue9, OutputDigitalEnum.UniversalBayHeatingSignal9, OutputDigitalEnum.UniversalBayFanSignal9, ref parameters);
                        break;
                    case 10:
                        SetBayChannelModes(calibration, storageBay, InputAnalogEnum.UniversalBayToolIdentification10, InputAnalogEnum.UniversalBayToolTemperatureValue10, OutputDigitalEnum.UniversalBayHeatingSignal10, OutputDigitalEnum.UniversalBayFanSignal10, ref parameters);
                        break;
                    case 11:
                        SetBayChannelModes(calibration, storageBay, InputAnalogEnum.UniversalBayToolIdentification11, InputAnalogEnum.UniversalBayToolTemperatureValue11, OutputDigitalEnum.UniversalBayHeatingSignal11, OutputDigitalEnum.UniversalBayFanSignal11, ref parameters);
                        break;
                    case 12:
                        SetBayChannelModes(calibration, storageBay, InputAnalogEnum.UniversalBayToolIdentification12, InputAnalogEnum.UniversalBayToolTemperatureValue12, OutputDigitalEnum.UniversalBayHeatingSignal12, OutputDigitalEnum.UniversalBayFanSignal12, ref parameters);
                        break;
                    case 13:
                        SetBayChannelModes(calibration, storageBay, InputAnalogEnum.UniversalBayToolIdentification13, InputAnalogEnum.UniversalBayToolTemperatureValue13, OutputDigitalEnum.UniversalBayHeatingSignal13, OutputDigitalEnum.UniversalBayFanSignal13, ref parameters);
                        break;
                    case 14:
                        SetBayChannelModes(calibration, storageBay, InputAnalogEnum.UniversalBayToolIdentification14, InputAnalogEnum.UniversalBayToolTemperatureValue14, OutputDigitalEnum.UniversalBayHeatingSignal14, OutputDigitalEnum.UniversalBayFanSignal14, ref parameters);
                        break;
                    case 15:
                        SetBayChannelModes(calibration, storageBay, InputAnalogEnum.UniversalBayToolIdentification15, InputAnalogEnum.UniversalBayToolTemperatureValue15, OutputDigitalEnum.UniversalBayHeatingSignal15, OutputDigitalEnum.UniversalBayFanSignal15, ref parameters);
                        break;
                    case 16:
                        SetBayChannelModes(calibration, storageBay, InputAnalogEnum.UniversalBayToolIdentification16, InputAnalogEnum.UniversalBayToolTemperatureValue16, OutputDigitalEnum.UniversalBayHeatingSignal16, OutputDigitalEnum.UniversalBayFanSignal16, ref parameters);
                        break;
                    // Adding or changing a case means editing all four identifiers together. A
                    // mixed suffix, such as a 17 input with an 18 output, would pair channels from
                    // two different bays.
                    case 17:
                        SetBayChannelModes(calibration, storageBay, InputAnalogEnum.UniversalBayToolIdentification17, InputAnalogEnum.UniversalBayToolTemperatureValue17, OutputDigitalEnum.UniversalBayHeatingSignal17, OutputDigitalEnum.UniversalBayFanSignal17, ref parameters);
                        break;
                    case 18:
                        SetBayChannelModes(calibration, storageBay, InputAnalogEnum.UniversalBayToolIdentification18, InputAnalogEnum.UniversalBayToolTemperatureValue18, OutputDigitalEnum.UniversalBayHeatingSignal18, OutputDigitalEnum.UniversalBayFanSignal18, ref parameters);
                        break;
                    case 19:
                        SetBayChannelModes(calibration, storageBay, InputAnalogEnum.UniversalBayToolIdentification19, InputAnalogEnum.UniversalBayToolTemperatureValue19, OutputDigitalEnum.UniversalBayHeatingSignal19, OutputDigitalEnum.UniversalBayFanSignal19, ref parameters);
                        break;
                    case 20:
                        SetBayChannelModes(calibration, storageBay, InputAnalogEnum.UniversalBayToolIdentification20, InputAnalogEnum.UniversalBayToolTemperatureValue20, OutputDigitalEnum.UniversalBayHeatingSignal20, OutputDigitalEnum.UniversalBayFanSignal20, ref parameters);
                        break;
                    case 21:
                        SetBayChannelModes(calibration, storageBay, InputAnalogEnum.UniversalBayToolIdentification21, InputAnalogEnum.UniversalBayToolTemperatureValue21, OutputDigitalEnum.UniversalBayHeatingSignal21, OutputDigitalEnum.UniversalBayFanSignal21, ref parameters);
                        break;
                    case 22:
                        SetBayChannelModes(calibration, storageBay, InputAnalogEnum.UniversalBayToolIdentification22, InputAnalogEnum.UniversalBayToolTemperatureValue22, OutputDigitalEnum.UniversalBayHeatingSignal22, OutputDigitalEnum.UniversalBayFanSignal22, ref parameters);
                        break;
                    case 23:
                        SetBayChannelModes(calibration, storageBay, InputAnalogEnum.UniversalBayToolIdentification23, InputAnalogEnum.UniversalBayToolTemperatureValue23, OutputDigitalEnum.UniversalBayHeatingSignal23, OutputDigitalEnum.UniversalBayFanSignal23, ref parameters);
                        break;
                    case 24:
                        // Last supported universal bay, reached by Number 23.
                        SetBayChannelModes(calibration, storageBay, InputAnalogEnum.UniversalBayToolIdentification24, InputAnalogEnum.UniversalBayToolTemperatureValue24, OutputDigitalEnum.UniversalBayHeatingSignal24, OutputDigitalEnum.UniversalBayFanSignal24, ref parameters);
                        break;
                    // Any Number of 24 or more, or any negative Number, ends here, because the
                    // switch value then falls outside 1 to 24.
                    default:
                        // The exception is thrown before SetBayChannelModes runs, so no mode is
                        // added for this bay. Nothing in this method catches it, so it reaches the
                        // caller, and the list still holds whatever it held on entry. The message
                        // is built from the zero-based Number, not the switched value. For
                        // example, Number 24 produces "Heating Bay 24 not supported" even though
                        // the switch tested 25.
                        throw new NotSupportedException(string.Format("Heating Bay {0} not supported", storageBay.Number));
                }
            }

            // Voltron bays use the same zero-based numbering and the same 24-slot layout as
            // universal bays, only with the Voltron-prefixed channel identifiers. Their heating
            // and fan outputs are always two distinct numbered channels. There is no shared-output
            // fallback like the one for heating bays.
            if (storageBay?.Type == StorageBayType.Voltron) {
                // The same + 1 turns the zero-based Number into the one-based channel suffix.
                // Number 0 maps to case 1, Number 23 maps to case 24, and anything else falls to
                // the default.
                switch (storageBay.Number + 1) {
                    case 1:
                        // First Voltron bay (Number 0), using the four channels with suffix 1 in
                        // the order identification, temperature, heating, fan.
                        SetBayChannelModes(calibration, storageBay, InputAnalogEnum.VoltronBayToolIdentification1, InputAnalogEnum.VoltronBayToolTemperatureValue1, OutputDigitalEnum.VoltronBayHeatingSignal1, OutputDigitalEnum.VoltronBayFanSignal1, ref parameters);
                        break;
                    case 2:
                        SetBayChannelModes(calibration, storageBay, InputAnalogEnum.VoltronBayToolIdentification2, InputAnalogEnum.VoltronBayToolTemperatureValue2, OutputDigitalEnum.VoltronBayHeatingSignal2, OutputDigitalEnum.VoltronBayFanSignal2, ref parameters);
                        break;
                    case 3:
                        SetBayChannelModes(calibration, storageBay, InputAnalogEnum.VoltronBayToolIdentification3, InputAnalogEnum.VoltronBayToolTemperatureValue3, OutputDigitalEnum.VoltronBayHeatingSignal3, OutputDigitalEnum.VoltronBayFanSignal3, ref parameters);
                        break;
                    case 4:
                        SetBayChannelModes(calibration, storageBay, InputAnalogEnum.VoltronBayToolIdentification4, InputAnalogEnum.VoltronBayToolTemperatureValue4, OutputDigitalEnum.VoltronBayHeatingSignal4, OutputDigitalEnum.VoltronBayFanSignal4, ref parameters);
                        break;
                    case 5:
                        SetBayChannelModes(calibration, storageBay, InputAnalogEnum.VoltronBayToolIdentification5, InputAnalogEnum.VoltronBayToolTemperatureValue5, OutputDigitalEnum.VoltronBayHeatingSignal5, OutputDigitalEnum.VoltronBayFanSignal5, ref parameters);
                        break;
                    case 6:
                        SetBayChannelModes(calibration, storageBay, InputAnalogEnum.VoltronBayToolIdentification6, InputAnalogEnum.VoltronBayToolTemperatureValue6, OutputDigitalEnum.VoltronBayHeatingSignal6, OutputDigitalEnum.VoltronBayFanSignal6, ref parameters);
                        break;
                    case 7:
                        SetBayChannelModes(calibration, storageBay, InputAnalogEnum.VoltronBayToolIdentification7, InputAnalogEnum.VoltronBayToolTemperatureValue7, OutputDigitalEnum.VoltronBayHeatingSignal7, OutputDigitalEnum.VoltronBayFanSignal7, ref parameters);
                        break;
                    case 8:
                        // Middle of the range, where Number 7 selects the Voltron channels with
                        // suffix 8, following the same n + 1 rule as every other case.
                        SetBayChannelModes(calibration, storageBay, InputAnalogEnum.VoltronBayToolIdentification8, InputAnalogEnum.VoltronBayToolTemperatureValue8, OutputDigitalEnum.VoltronBayHeatingSignal8, OutputDigitalEnum.VoltronBayFanSignal8, ref parameters);
                        break;
                    case 9:
                        SetBayChannelModes(calibration, storageBay, InputAnalogEnum.VoltronBayToolIdentification9, InputAnalogEnum.VoltronBayToolTemperatureValue9, OutputDigitalEnum.VoltronBayHeatingSignal9, OutputDigitalEnum.VoltronBayFanSignal9, ref parameters);
                        break;
                    case 10:
                        SetBayChannelModes(calibration, storageBay, InputAnalogEnum.VoltronBayToolIdentification10, InputAnalogEnum.VoltronBayToolTemperatureValue10, OutputDigitalEnum.VoltronBayHeatingSignal10, OutputDigitalEnum.VoltronBayFanSignal10, ref parameters);
                        break;
                    case 11:
                        SetBayChannelModes(calibration, storageBay, InputAnalogEnum.VoltronBayToolIdentification11, InputAnalogEnum.VoltronBayToolTemperatureValue11, OutputDigitalEnum.VoltronBayHeatingSignal11, OutputDigitalEnum.VoltronBayFanSignal11, ref parameters);
                        break;
                    case 12:
                        SetBayChannelModes(calibration, storageBay, InputAnalogEnum.VoltronBayToolIdentification12, InputAnalogEnum.VoltronBayToolTemperatureValue12, OutputDigitalEnum.VoltronBayHeatingSignal12, OutputDigitalEnum.VoltronBayFanSignal12, ref parameters);
                        break;
                    case 13:
                        SetBayChannelModes(calibration, storageBay, InputAnalogEnum.VoltronBayToolIdentification13, InputAnalogEnum.VoltronBayToolTemperatureValue13, OutputDigitalEnum.VoltronBayHeatingSignal13, OutputDigitalEnum.VoltronBayFanSignal13, ref parameters);
                        break;
                    case 14:
                        SetBayChannelModes(calibration, storageBay, InputAnalogEnum.VoltronBayToolIdentification14, InputAnalogEnum.VoltronBayToolTemperatureValue14, OutputDigitalEnum.VoltronBayHeatingSignal14, OutputDigitalEnum.VoltronBayFanSignal14, ref parameters);
                        break;
                    case 15:
                        SetBayChannelModes(calibration, storageBay, InputAnalogEnum.VoltronBayToolIdentification15, InputAnalogEnum.VoltronBayToolTemperatureValue15, OutputDigitalEnum.VoltronBayHeatingSignal15, OutputDigitalEnum.VoltronBayFanSignal15, ref parameters);
                        break;
                    case 16:
                        // As with the universal cases, all four enum members in a case must share
                        // one suffix, or channels from different bays get mixed together.
                        SetBayChannelModes(calibration, storageBay, InputAnalogEnum.VoltronBayToolIdentification16, InputAnalogEnum.VoltronBayToolTemperatureValue16, OutputDigitalEnum.VoltronBayHeatingSignal16, OutputDigitalEnum.VoltronBayFanSignal16, ref parameters);
                        break;
                    case 17:
                        SetBayChannelModes(calibration, storageBay, InputAnalogEnum.VoltronBayToolIdentification17, InputAnalogEnum.VoltronBayToolTemperatureValue17, OutputDigitalEnum.VoltronBayHeatingSignal17, OutputDigitalEnum.VoltronBayFanSignal17, ref parameters);
                        break;
                    case 18:
                        SetBayChannelModes(calibration, storageBay, InputAnalogEnum.VoltronBayToolIdentification18, InputAnalogEnum.VoltronBayToolTemperatureValue18, OutputDigitalEnum.VoltronBayHeatingSignal18, OutputDigitalEnum.VoltronBayFanSignal18, ref parameters);
                        break;
                    case 19:
                        SetBayChannelModes(calibration, storageBay, InputAnalogEnum.VoltronBayToolIdentification19, InputAnalogEnum.VoltronBayToolTemperatureValue19, OutputDigitalEnum.VoltronBayHeatingSignal19, OutputDigitalEnum.VoltronBayFanSignal19, ref parameters);
                        break;
                    case 20:
                        SetBayChannelModes(calibration, storageBay, InputAnalogEnum.VoltronBayToolIdentification20, InputAnalogEnum.VoltronBayToolTemperatureValue20, OutputDigitalEnum.VoltronBayHeatingSignal20, OutputDigitalEnum.VoltronBayFanSignal20, ref parameters);
                        break;
                    case 21:
                        SetBayChannelModes(calibration, storageBay, InputAnalogEnum.VoltronBayToolIdentification21, InputAnalogEnum.VoltronBayToolTemperatureValue21, OutputDigitalEnum.VoltronBayHeatingSignal21, OutputDigitalEnum.VoltronBayFanSignal21, ref parameters);
                        break;
                    case 22:
                        SetBayChannelModes(calibration, storageBay, InputAnalogEnum.VoltronBayToolIdentification22, InputAnalogEnum.VoltronBayToolTemperatureValue22, OutputDigitalEnum.VoltronBayHeatingSignal22, OutputDigitalEnum.VoltronBayFanSignal22, ref parameters);
                        break;
                    case 23:
                        SetBayChannelModes(calibration, storageBay, InputAnalogEnum.VoltronBayToolIdentification23, InputAnalogEnum.VoltronBayToolTemperatureValue23, OutputDigitalEnum.VoltronBayHeatingSignal23, OutputDigitalEnum.VoltronBayFanSignal23, ref parameters);
                        break;
                    case 24:
                        // Last supported Voltron bay, reached by Number 23. Supporting more
                        // Voltron bays would need both new enum members and new cases here.
                        SetBayChannelModes(calibration, storageBay, InputAnalogEnum.VoltronBayToolIdentification24, InputAnalogEnum.VoltronBayToolTemperatureValue24, OutputDigitalEnum.VoltronBayHeatingSignal24, OutputDigitalEnum.VoltronBayFanSignal24, ref parameters);
                        break;
                    // Reached by a Number of 24 or more, or by a negative Number, because the
                    // switch value then falls outside 1 to 24.
                    default:
                        // The bay is rejected before SetBayChannelModes is called, so parameters
                        // gets nothing for it and the exception leaves this method uncaught. The
                        // message again shows the zero-based Number: Number 30 reads "Voltron Bay
                        // 30 not supported", while the switch had tested 31.
                        throw new NotSupportedException(string.Format("Voltron Bay {0} not supported", storageBay.Number));
                }
            }
        }
    }
}

/*
 * Registers the temperature channel for one tool storage bay by choosing the hardware signals
 * wired to that bay and passing them, with the calibration values, to a helper that updates the
 * caller's list of channel modes. The bay's type selects one of three signal families. A heating
 * bay has one fixed set. Universal and voltron bays each have 24 numbered sets, indexed by the
 * bay's zero-based Number. Each set is two analog inputs (tool identification and tool temperature
 * value) and two digital outputs (heating signal and fan signal). A null bay, or a bay of any
 * other type, adds nothing, and a universal or voltron bay whose Number falls outside 0 to 23
 * raises NotSupportedException.
 */
using BioAssemblyBot.Core;
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.Calibration.Gpio;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Temperature;
using System.Collections.Generic;

internal static partial class BayTemperatureChannels
{
    /// <summary>
    /// Adds the channel for the given bay to channelModes. This method never reads calibration; it
    /// only forwards it to the helper. channelModes is taken by ref, so the called helper may
    /// append to the caller's list or assign it a new list, and the caller sees either change after
    /// this method returns. Nothing is returned, and an unsupported bay position is reported only
    /// by throwing.
    /// </summary>
    public static void AddToolTemperatureChannels(CalibrationValues calibration, TemperatureStorageBay bay, ref List<TemperatureChannelMode> channelModes)
    {
        // When bay is null, the null-conditional access yields a null Type. A null compared with
        // an enum value is false, so a null bay fails this check and both later checks. The method
        // then returns without adding anything and without throwing.
        if (bay?.Type == StorageBayType.Heating)
        {
            // A heating bay ignores Number. There is one signal set for it, so every heating bay
            // maps to the same identification input, temperature input, heating output and fan
            // output.
            AddTemperatureChannel(calibration, bay,
                InputAnalogEnum.HeatingBayToolIdentification,
                InputAnalogEnum.HeatingBayToolTemperatureValue,
                OutputDigitalEnum.HeatingBaySignal,
                OutputDigitalEnum.HeatingBayFanSignal,
                ref channelModes);

            // Returning here skips the universal and voltron checks. They could not match anyway,
            // since Type holds one value, but the early exit makes the single helper call
            // explicit.
            return;
        }

        // Inside this block bay is non-null, because bay?.Type matched a non-null enum value. That
        // is why bay.Number can be read below without its own null check.
        if (bay?.Type == StorageBayType.Universal)
        {
            // Number is zero-based while the signal names are numbered from 1, so one is added
            // before matching. For example, Number 0 selects case 1 and the signals ending in 1,
            // and Number 23 selects case 24.
            switch (bay.Number + 1)
            {
                // Each case follows one pattern: it passes the identification input, temperature
                // value input, heating output and fan output whose suffix equals the case label. A
                // bay's four signals therefore always share one index, and adding a position means
                // adding all four identifiers together.
                case 1:
                    // calibration, bay and channelModes are passed unchanged in every case; only
                    // the four signal identifiers differ from one case to the next.
                    AddTemperatureChannel(calibration, bay,
                        InputAnalogEnum.UniversalBayToolIdentification1,
                        InputAnalogEnum.UniversalBayToolTemperatureValue1,
                        OutputDigitalEnum.UniversalBayHeatingSignal1,
                        OutputDigitalEnum.UniversalBayFanSignal1,
                        ref channelModes);

                    // break leaves the switch, and the return after the switch then ends the
                    // method.
                    break;
                // Number 1 lands here and uses the signal set with suffix 2. It is the shifted
                // label, not Number itself, that matches the suffix.
                case 2:
                    AddTemperatureChannel(calibration, bay,
                        InputAnalogEnum.UniversalBayToolIdentification2,
                        InputAnalogEnum.UniversalBayToolTemperatureValue2,
                        OutputDigitalEnum.UniversalBayHeatingSignal2,
                        OutputDigitalEnum.UniversalBayFanSignal2,
                        ref channelModes);

                    break;
                case 3:
                    AddTemperatureChannel(calibration, bay,
                        InputAnalogEnum.UniversalBayToolIdentification3,
                        InputAnalogEnum.UniversalBayToolTemperatureValue3,
                        OutputDigitalEnum.UniversalBayHeatingSignal3,
                        OutputDigitalEnum.UniversalBayFanSignal3,
                        ref channelModes);

                    break;
                case 4:
                    AddTemperatureChannel(calibration, bay,
                        InputAnalogEnum.UniversalBayToolIdentification4,
                        InputAnalogEnum.UniversalBayToolTemperatureValue4,
                        OutputDigitalEnum.UniversalBayHeatingSignal4,
                        OutputDigitalEnum.UniversalBayFanSignal4,
                        ref channelModes);

                    break;
                case 5:
                    AddTemperatureChannel(calibration, bay,
                        InputAnalogEnum.UniversalBayToolIdentification5,
                        InputAnalogEnum.UniversalBayToolTemperatureValue5,
                        OutputDigitalEnum.UniversalBayHeatingSignal5,
                        OutputDigitalEnum.UniversalBayFanSignal5,
                        ref channelModes);

                    break;
                case 6:
                    AddTemperatureChannel(calibration, bay,
                        InputAnalogEnum.UniversalBayToolIdentification6,
                        InputAnalogEnum.UniversalBayToolTemperatureValue6,
                        OutputDigitalEnum.UniversalBayHeatingSignal6,
                        OutputDigitalEnum.UniversalBayFanSignal6,
                        ref channelModes);

                    break;
                case 7:
                    AddTemperatureChannel(calibration, bay,
                        InputAnalogEnum.UniversalBayToolIdentification7,
                        InputAnalogEnum.UniversalBayToolTemperatureValue7,
                        OutputDigitalEnum.UniversalBayHeatingSignal7,
                        OutputDigitalEnum.UniversalBayFanSignal7,
                        ref channelModes);

                    break;
                case 8:
                    AddTemperatureChannel(calibration, bay,
                        InputAnalogEnum.UniversalBayToolIdentification8,
                        InputAnalogEnum.UniversalBayToolTemperatureValue8,
                        OutputDigitalEnum.UniversalBayHeatingSignal8,
                        OutputDigitalEnum.UniversalBayFanSignal8,
                        ref channelModes);

                    break;
                case 9:
                    AddTemperatureChannel(calibration, bay,
                        InputAnalogEnum.UniversalBayToolIdentification9,
                        InputAnalogEnum.UniversalBayToolTemperatureValue9,
                        OutputDigitalEnum.UniversalBayHeatingSignal9,
                        OutputDigitalEnum.UniversalBayFanSignal9,
                        ref channelModes);

                    break;
                case 10:
                    AddTemperatureChannel(calibration, bay,
                        InputAnalogEnum.UniversalBayToolIdentification10,
                        InputAnalogEnum.UniversalBayToolTemperatureValue10,
                        OutputDigitalEnum.UniversalBayHeatingSignal10,
                        OutputDigitalEnum.UniversalBayFanSignal10,
                        ref channelModes);

                    break;
                case 11:
                    AddTemperatureChannel(calibration, bay,
                        InputAnalogEnum.UniversalBayToolIdentification11,
                        InputAnalogEnum.UniversalBayToolTemperatureValue11,
                        OutputDigitalEnum.UniversalBayHeatingSignal11,
                        OutputDigitalEnum.UniversalBayFanSignal11,
                        ref channelModes);

                    break;
                case 12:
                    // Universal position 12 (Number 11) goes to AddTemperatureChannelVariant
                    // instead of AddTemperatureChannel, with the same argument order and the
                    // signals ending in 12. A change made to AddTemperatureChannel therefore does
                    // not reach this position, while voltron position 12 still uses
                    // AddTemperatureChannel.
                    AddTemperatureChannelVariant(calibration, bay,
                        InputAnalogEnum.UniversalBayToolIdentification12,
                        InputAnalogEnum.UniversalBayToolTemperatureValue12,
                        OutputDigitalEnum.UniversalBayHeatingSignal12,
                        OutputDigitalEnum.UniversalBayFanSignal12,
                        ref channelModes);

                    break;
                // From position 13 on, the universal cases use AddTemperatureChannel again.
                case 13:
                    AddTemperatureChannel(calibration, bay,
                        InputAnalogEnum.UniversalBayToolIdentification13,
                        InputAnalogEnum.UniversalBayToolTemperatureValue13,
                        OutputDigitalEnum.UniversalBayHeatingSignal13,
                        OutputDigitalEnum.UniversalBayFanSignal13,
                        ref channelModes);

                    break;
                case 14:
                    AddTemperatureChannel(calibration, bay,
                        InputAnalogEnum.UniversalBayToolIdentification14,
                        InputAnalogEnum.UniversalBayToolTemperatureValue14,
                        OutputDigitalEnum.UniversalBayHeatingSignal14,
                        OutputDigitalEnum.UniversalBayFanSignal14,
                        ref channelModes);

                    break;
                case 15:
                    AddTemperatureChannel(calibration, bay,
                        InputAnalogEnum.UniversalBayToolIdentification15,
                        InputAnalogEnum.UniversalBayToolTemperatureValue15,
                        OutputDigitalEnum.UniversalBayHeatingSignal15,
                        OutputDigitalEnum.UniversalBayFanSignal15,
                        ref channelModes);

                    break;
                case 16:
                    AddTemperatureChannel(calibration, bay,
                        InputAnalogEnum.UniversalBayToolIdentification16,
                        InputAnalogEnum.UniversalBayToolTemperatureValue16,
                        OutputDigitalEnum.UniversalBayHeatingSignal16,
                        OutputDigitalEnum.UniversalBayFanSignal16,
                        ref channelModes);

                    break;
                case 17:
                    AddTemperatureChannel(calibration, bay,
                        InputAnalogEnum.UniversalBayToolIdentification17,
                        InputAnalogEnum.UniversalBayToolTemperatureValue17,
                        OutputDigitalEnum.UniversalBayHeatingSignal17,
                        OutputDigitalEnum.UniversalBayFanSignal17,
                        ref channelModes);

                    break;
                case 18:
                    AddTemperatureChannel(calibration, bay,
                        InputAnalogEnum.UniversalBayToolIdentification18,
                        InputAnalogEnum.UniversalBayToolTemperatureValue18,
                        OutputDigitalEnum.UniversalBayHeatingSignal18,
                        OutputDigitalEnum.UniversalBayFanSignal18,
                        ref channelModes);

                    break;
                case 19:
                    AddTemperatureChannel(calibration, bay,
                        InputAnalogEnum.UniversalBayToolIdentification19,
                        InputAnalogEnum.UniversalBayToolTemperatureValue19,
                        OutputDigitalEnum.UniversalBayHeatingSignal19,
                        OutputDigitalEnum.UniversalBayFanSignal19,
                        ref channelModes);

                    break;
                case 20:
                    AddTemperatureChannel(calibration, bay,
                        InputAnalogEnum.UniversalBayToolIdentification20,
                        InputAnalogEnum.UniversalBayToolTemperatureValue20,
                        OutputDigitalEnum.UniversalBayHeatingSignal20,
                        OutputDigitalEnum.UniversalBayFanSignal20,
                        ref channelModes);

                    break;
                case 21:
                    AddTemperatureChannel(calibration, bay,
                        InputAnalogEnum.UniversalBayToolIdentification21,
                        InputAnalogEnum.UniversalBayToolTemperatureValue21,
                        OutputDigitalEnum.UniversalBayHeatingSignal21,
                        OutputDigitalEnum.UniversalBayFanSignal21,
                        ref channelModes);

                    break;
                case 22:
                    AddTemperatureChannel(calibration, bay,
                        InputAnalogEnum.UniversalBayToolIdentification22,
                        InputAnalogEnum.UniversalBayToolTemperatureValue22,
                        OutputDigitalEnum.UniversalBayHeatingSignal22,
                        OutputDigitalEnum.UniversalBayFanSignal22,
                        ref channelModes);

                    break;
                case 23:
                    AddTemperatureChannel(calibration, bay,
                        InputAnalogEnum.UniversalBayToolIdentification23,
                        InputAnalogEnum.UniversalBayToolTemperatureValue23,
                        OutputDigitalEnum.UniversalBayHeatingSignal23,
                        OutputDigitalEnum.UniversalBayFanSignal23,
                        ref channelModes);

                    break;
                // Position 24 (Number 23) is the highest universal position this switch accepts.
                case 24:
                    AddTemperatureChannel(calibration, bay,
                        InputAnalogEnum.UniversalBayToolIdentification24,
                        InputAnalogEnum.UniversalBayToolTemperatureValue24,
                        OutputDigitalEnum.UniversalBayHeatingSignal24,
                        OutputDigitalEnum.UniversalBayFanSignal24,
                        ref channelModes);

                    break;                
                // Any Number below 0 or above 23 reaches this branch. For example, Number 24
                // becomes 25 and matches no label.
                default:
                    // The throw happens before any helper call, so channelModes is left as the
                    // caller passed it. The message is formatted with the raw zero-based
                    // bay.Number, not the one-based value that failed to match, so Number 24
                    // appears as 24.
                    throw new System.NotSupportedException(string.Format(o.aff(-86398700), bay.Number));
            }

            // Returning after a matched universal case keeps control from reaching the voltron
            // check below.
            return;
        }

        // The null handling is the same as in the earlier checks. Reaching this check means the
        // bay is neither a heating nor a universal bay.
        if (bay?.Type == StorageBayType.Voltron)
        {
            // Voltron bays use the same mapping from zero-based to one-based positions, with
            // Number 0 to 23 onto labels 1 to 24, but they select the VoltronBay signal family.
            switch (bay.Number + 1)
            {
                // As in the universal switch, each label passes the four voltron signals that
                // share its suffix.
                case 1:
                    // Number 0 arrives here as label 1 and uses the voltron signals ending in 1.
                    AddTemperatureChannel(calibration, bay,
                        InputAnalogEnum.VoltronBayToolIdentification1,
                        InputAnalogEnum.VoltronBayToolTemperatureValue1,
                        OutputDigitalEnum.VoltronBayHeatingSignal1,
                        OutputDigitalEnum.VoltronBayFanSignal1,
                        ref channelModes);

                    break;
                case 2:
                    AddTemperatureChannel(calibration, bay,
                        InputAnalogEnum.VoltronBayToolIdentification2,
                        InputAnalogEnum.VoltronBayToolTemperatureValue2,
                        OutputDigitalEnum.VoltronBayHeatingSignal2,
                        OutputDigitalEnum.VoltronBayFanSignal2,
                        ref channelModes);

                    break;
                case 3:
                    AddTemperatureChannel(calibration, bay,
                        InputAnalogEnum.VoltronBayToolIdentification3,
                        InputAnalogEnum.VoltronBayToolTemperatureValue3,
                        OutputDigitalEnum.VoltronBayHeatingSignal3,
                        OutputDigitalEnum.VoltronBayFanSignal3,
                        ref channelModes);

                    break;
                case 4:
                    AddTemperatureChannel(calibration, bay,
                        InputAnalogEnum.VoltronBayToolIdentification4,
                        InputAnalogEnum.VoltronBayToolTemperatureValue4,
                        OutputDigitalEnum.VoltronBayHeatingSignal4,
                        OutputDigitalEnum.VoltronBayFanSignal4,
                        ref channelModes);

                    break;
                case 5:
                    AddTemperatureChannel(calibration, bay,
                        InputAnalogEnum.VoltronBayToolIdentification5,
                        InputAnalogEnum.VoltronBayToolTemperatureValue5,
                        OutputDigitalEnum.VoltronBayHeatingSignal5,
                        OutputDigitalEnum.VoltronBayFanSignal5,
                        ref channelModes);

                    break;
                case 6:
                    AddTemperatureChannel(calibration, bay,
                        InputAnalogEnum.VoltronBayToolIdentification6,
                        InputAnalogEnum.VoltronBayToolTemperatureValue6,
                        OutputDigitalEnum.VoltronBayHeatingSignal6,
                        OutputDigitalEnum.VoltronBayFanSignal6,
                        ref channelModes);

                    break;
                case 7:
                    AddTemperatureChannel(calibration, bay,
                        InputAnalogEnum.VoltronBayToolIdentification7,
                        InputAnalogEnum.VoltronBayToolTemperatureValue7,
                        OutputDigitalEnum.VoltronBayHeatingSignal7,
                        OutputDigitalEnum.VoltronBayFanSignal7,
                        ref channelModes);

                    break;
                case 8:
                    AddTemperatureChannel(calibration, bay,
                        InputAnalogEnum.VoltronBayToolIdentification8,
                        InputAnalogEnum.VoltronBayToolTemperatureValue8,
                        OutputDigitalEnum.VoltronBayHeatingSignal8,
                        OutputDigitalEnum.VoltronBayFanSignal8,
                        ref channelModes);

                    break;
                case 9:
                    AddTemperatureChannel(calibration, bay,
                        InputAnalogEnum.VoltronBayToolIdentification9,
                        InputAnalogEnum.VoltronBayToolTemperatureValue9,
                        OutputDigitalEnum.VoltronBayHeatingSignal9,
                        OutputDigitalEnum.VoltronBayFanSignal9,
                        ref channelModes);

                    break;
                case 10:
                    AddTemperatureChannel(calibration, bay,
                        InputAnalogEnum.VoltronBayToolIdentification10,
                        InputAnalogEnum.VoltronBayToolTemperatureValue10,
                        OutputDigitalEnum.VoltronBayHeatingSignal10,
                        OutputDigitalEnum.VoltronBayFanSignal10,
                        ref channelModes);

                    break;
                case 11:
                    AddTemperatureChannel(calibration, bay,
                        InputAnalogEnum.VoltronBayToolIdentification11,
                        InputAnalogEnum.VoltronBayToolTemperatureValue11,
                        OutputDigitalEnum.VoltronBayHeatingSignal11,
                        OutputDigitalEnum.VoltronBayFanSignal11,
                        ref channelModes);

                    break;
                case 12:
                    // Unlike universal position 12, voltron position 12 (Number 11) goes through
                    // the common AddTemperatureChannel helper.
                    AddTemperatureChannel(calibration, bay,
                        InputAnalogEnum.VoltronBayToolIdentification12,
                        InputAnalogEnum.VoltronBayToolTemperatureValue12,
                        OutputDigitalEnum.VoltronBayHeatingSignal12,
                        OutputDigitalEnum.VoltronBayFanSignal12,
                        ref channelModes);

                    break;
                case 13:
                    AddTemperatureChannel(calibration, bay,
                        InputAnalogEnum.VoltronBayToolIdentification13,
                        InputAnalogEnum.VoltronBayToolTemperatureValue13,
                        OutputDigitalEnum.VoltronBayHeatingSignal13,
                        OutputDigitalEnum.VoltronBayFanSignal13,
                        ref channelModes);

                    break;
                case 14:
                    AddTemperatureChannel(calibration, bay,
                        InputAnalogEnum.VoltronBayToolIdentification14,
                        InputAnalogEnum.VoltronBayToolTemperatureValue14,
                        OutputDigitalEnum.VoltronBayHeatingSignal14,
                        OutputDigitalEnum.VoltronBayFanSignal14,
                        ref channelModes);

                    break;
                case 15:
                    AddTemperatureChannel(calibration, bay,
                        InputAnalogEnum.VoltronBayToolIdentification15,
                        InputAnalogEnum.VoltronBayToolTemperatureValue15,
                        OutputDigitalEnum.VoltronBayHeatingSignal15,
                        OutputDigitalEnum.VoltronBayFanSignal15,
                        ref channelModes);

                    break;
                case 16:
                    AddTemperatureChannel(calibration, bay,
                        InputAnalogEnum.VoltronBayToolIdentification16,
                        InputAnalogEnum.VoltronBayToolTemperatureValue16,
                        OutputDigitalEnum.VoltronBayHeatingSignal16,
                        OutputDigitalEnum.VoltronBayFanSignal16,
                        ref channelModes);

                    break;
                case 17:
                    AddTemperatureChannel(calibration, bay,
                        InputAnalogEnum.VoltronBayToolIdentification17,
                        InputAnalogEnum.VoltronBayToolTemperatureValue17,
                        OutputDigitalEnum.VoltronBayHeatingSignal17,
                        OutputDigitalEnum.VoltronBayFanSignal17,
                        ref channelModes);

                    break;
                case 18:
                    AddTemperatureChannel(calibration, bay,
                        InputAnalogEnum.VoltronBayToolIdentification18,
                        InputAnalogEnum.VoltronBayToolTemperatureValue18,
                        OutputDigitalEnum.VoltronBayHeatingSignal18,
                        OutputDigitalEnum.VoltronBayFanSignal18,
                        ref channelModes);

                    break;
                case 19:
                    AddTemperatureChannel(calibration, bay,
                        InputAnalogEnum.VoltronBayToolIdentification19,
                        InputAnalogEnum.VoltronBayToolTemperatureValue19,
                        OutputDigitalEnum.VoltronBayHeatingSignal19,
                        OutputDigitalEnum.VoltronBayFanSignal19,
                        ref channelModes);

                    break;
                case 20:
                    AddTemperatureChannel(calibration, bay,
                        InputAnalogEnum.VoltronBayToolIdentification20,
                        InputAnalogEnum.VoltronBayToolTemperatureValue20,
                        OutputDigitalEnum.VoltronBayHeatingSignal20,
                        OutputDigitalEnum.VoltronBayFanSignal20,
                        ref channelModes);

                    break;
                case 21:
                    AddTemperatureChannel(calibration, bay,
                        InputAnalogEnum.VoltronBayToolIdentification21,
                        InputAnalogEnum.VoltronBayToolTemperatureValue21,
                        OutputDigitalEnum.VoltronBayHeatingSignal21,
                        OutputDigitalEnum.VoltronBayFanSignal21,
                        ref channelModes);

                    break;
                case 22:
                    AddTemperatureChannel(calibration, bay,
                        InputAnalogEnum.VoltronBayToolIdentification22,
                        InputAnalogEnum.VoltronBayToolTemperatureValue22,
                        OutputDigitalEnum.VoltronBayHeatingSignal22,
                        OutputDigitalEnum.VoltronBayFanSignal22,
                        ref channelModes);

                    break;
                case 23:
                    AddTemperatureChannel(calibration, bay,
                        InputAnalogEnum.VoltronBayToolIdentification23,
                        InputAnalogEnum.VoltronBayToolTemperatureValue23,
                        OutputDigitalEnum.VoltronBayHeatingSignal23,
                        OutputDigitalEnum.VoltronBayFanSignal23,
                        ref channelModes);

                    break;
                case 24:
                    // Label 24 comes from Number 23, the last voltron position accepted.
                    AddTemperatureChannel(calibration, bay,
                        InputAnalogEnum.VoltronBayToolIdentification24,
                        InputAnalogEnum.VoltronBayToolTemperatureValue24,
                        OutputDigitalEnum.VoltronBayHeatingSignal24,
                        OutputDigitalEnum.VoltronBayFanSignal24,
                        ref channelModes);

                    // No return follows this switch because it is the last statement in the
                    // method, so a matched case simply ends the call.
                    break;
                // Values outside 0 to 23 land here. For example, Number -1 becomes 0 and matches
                // no case.
                default:
                    // The message is built the same way as in the universal default and also uses
                    // the zero-based Number. No channel has been added, so channelModes is
                    // unchanged when the exception propagates.
                    throw new System.NotSupportedException(string.Format(o.aff(-86398700), bay.Number));
            }
        }
    }
}

/*
 * Turns a temperature storage bay's type and number into the input and output signal sets that
 * control it, and passes each set to AddTemperatureChannel along with the calibration values, the
 * bay and the caller's channel list by reference. One switch chooses the wiring. The fixed heating
 * and cooling bays use two fixed signal sets, while universal and Voltron bays pick one of 24
 * numbered sets from the bay's zero-based Number. Each numbered position makes two calls that
 * share identification, temperature and fan signals, first with the cooling output and then with
 * the heating output. A null bay makes no calls, and an out-of-range number throws.
 */
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.Calibration.Gpio;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Temperature;
using System;
using System.Collections.Generic;

internal static partial class BayGpioCalibration
{
    /// <summary>
    /// This method never touches the list itself. Every change goes through AddTemperatureChannel,
    /// which receives channels by reference, so after the call the caller sees whatever that method
    /// left in the variable. Nothing here creates or clears the list, so calling this for several
    /// bays with one list lets their results build up in call order. calibrationValues and bay are
    /// passed through unchanged to every call.
    /// </summary>
    public static void CollectBayChannelModes(CalibrationValues calibrationValues, TemperatureStorageBay bay, ref List<TemperatureChannelMode> channels)
    { 
        // The null-conditional turns a null bay into a null type, which matches no case. There is
        // no default at this level, so the method returns without calling anything and without
        // throwing. The same happens for any StorageBayType value other than the four handled
        // below.
        switch (bay?.Type)
        {
            // Heating and cooling bays share one branch. Whichever of the two types the bay has,
            // both the cooling-bay set and the heating-bay set are passed on, so one bay of either
            // type always leads to exactly two calls.
            case StorageBayType.Heating:
            case StorageBayType.Cooling:
                // This is the cooling-bay set: its identification input, temperature input,
                // control output and fan output. It is passed with the same bay and calibration
                // values as the next call.
                AddTemperatureChannel(calibrationValues, bay, InputAnalogEnum.CoolingBayToolIdentification, InputAnalogEnum.CoolingBayToolTemperatureValue, OutputDigitalEnum.CoolingBaySignal, OutputDigitalEnum.CoolingBayFanSignal, ref channels);
                // This is the heating-bay set, passed second. Unlike the numbered positions below,
                // this pair uses its own identification, temperature and fan signals rather than
                // sharing them with the first call.
                AddTemperatureChannel(calibrationValues, bay, InputAnalogEnum.HeatingBayToolIdentification, InputAnalogEnum.HeatingBayToolTemperatureValue, OutputDigitalEnum.HeatingBaySignal, OutputDigitalEnum.HeatingBayFanSignal, ref channels);
                break;
            // Universal bays are wired per position. The bay's Number alone picks which of the 24
            // numbered signal sets is used. Nothing else about the bay affects the choice.
            case StorageBayType.Universal:
                // Number is read as zero-based, and adding one gives the one-based suffix of the
                // enum members. For example, Number 0 selects the members ending in 1 and Number
                // 23 selects those ending in 24. Any result outside 1 to 24 reaches the default
                // branch and throws, such as Number 24 (giving 25) or Number -1 (giving 0).
                switch (bay.Number + 1)
                {
                    // A universal bay with Number 0 arrives here.
                    case 1:
                        // Cooling pass for position 1. The identification input, temperature input
                        // and fan output belong to this position, and the control output is its
                        // cooling signal.
                        AddTemperatureChannel(calibrationValues, bay, InputAnalogEnum.UniversalBayToolIdentification1, InputAnalogEnum.UniversalBayToolTemperatureValue1, OutputDigitalEnum.UniversalBayCoolingSignal1, OutputDigitalEnum.UniversalBayFanSignal1, ref channels);
                        // Heating pass for position 1. It repeats the three shared signals and
                        // changes only the control output, to the heating signal. One position
                        // therefore gives two calls that differ in a single output, cooling always
                        // before heating.
                        AddTemperatureChannel(calibrationValues, bay, InputAnalogEnum.UniversalBayToolIdentification1, InputAnalogEnum.UniversalBayToolTemperatureValue1, OutputDigitalEnum.UniversalBayHeatingSignal1, OutputDigitalEnum.UniversalBayFanSignal1, ref channels);
                        break;
                    // Number 1 lands here. This case and every later one repeat the pattern of
                    // case 1, changing only the numeric suffix on all six enum members.
                    case 2:
                        AddTemperatureChannel(calibrationValues, bay, InputAnalogEnum.UniversalBayToolIdentification2, InputAnalogEnum.UniversalBayToolTemperatureValue2, OutputDigitalEnum.UniversalBayCoolingSignal2, OutputDigitalEnum.UniversalBayFanSignal2, ref channels);
                        AddTemperatureChannel(calibrationValues, bay, InputAnalogEnum.UniversalBayToolIdentification2, InputAnalogEnum.UniversalBayToolTemperatureValue2, OutputDigitalEnum.UniversalBayHeatingSignal2, OutputDigitalEnum.UniversalBayFanSignal2, ref channels);
                        break;
                    case 3:
                        AddTemperatureChannel(calibrationValues, bay, InputAnalogEnum.UniversalBayToolIdentification3, InputAnalogEnum.UniversalBayToolTemperatureValue3, OutputDigitalEnum.UniversalBayCoolingSignal3, OutputDigitalEnum.UniversalBayFanSignal3, ref channels);
                        AddTemperatureChannel(calibrationValues, bay, InputAnalogEnum.UniversalBayToolIdentification3, InputAnalogEnum.UniversalBayToolTemperatureValue3, OutputDigitalEnum.UniversalBayHeatingSignal3, OutputDigitalEnum.UniversalBayFanSignal3, ref channels);
                        break;
                    // Worked example: a universal bay with Number 3 gives 3 + 1 = 4. It uses the
                    // identification and temperature inputs ending in 4, then cooling signal 4 and
                    // heating signal 4, both with fan signal 4.
                    case 4:
                        // If one suffix in a pair is changed by mistake, this position would be
                        // paired with another position's signals. Both calls in a case must use
                        // the same number.
                        AddTemperatureChannel(calibrationValues, bay, InputAnalogEnum.UniversalBayToolIdentification4, InputAnalogEnum.UniversalBayToolTemperatureValue4, OutputDigitalEnum.UniversalBayCoolingSignal4, OutputDigitalEnum.UniversalBayFanSignal4, ref channels);
                        AddTemperatureChannel(calibrationValues, bay, InputAnalogEnum.UniversalBayToolIdentification4, InputAnalogEnum.UniversalBayToolTemperatureValue4, OutputDigitalEnum.UniversalBayHeatingSignal4, OutputDigitalEnum.UniversalBayFanSignal4, ref channels);
                        break;
                    case 5:
                        AddTemperatureChannel(calibrationValues, bay, InputAnalogEnum.UniversalBayToolIdentification5, InputAnalogEnum.UniversalBayToolTemperatureValue5, OutputDigitalEnum.UniversalBayCoolingSignal5, OutputDigitalEnum.UniversalBayFanSignal5, ref channels);
                        AddTemperatureChannel(calibrationValues, bay, InputAnalogEnum.UniversalBayToolIdentification5, InputAnalogEnum.UniversalBayToolTemperatureValue5, OutputDigitalEnum.UniversalBayHeatingSignal5, OutputDigitalEnum.UniversalBayFanSignal5, ref channels);
                        break;
                    case 6:
                        AddTemperatureChannel(calibrationValues, bay, InputAnalogEnum.UniversalBayToolIdentification6, InputAnalogEnum.UniversalBayToolTemperatureValue6, OutputDigitalEnum.UniversalBayCoolingSignal6, OutputDigitalEnum.UniversalBayFanSignal6, ref channels);
                        AddTemperatureChannel(calibrationValues, bay, InputAnalogEnum.UniversalBayToolIdentification6, InputAnalogEnum.UniversalBayToolTemperatureValue6, OutputDigitalEnum.UniversalBayHeatingSignal6, OutputDigitalEnum.UniversalBayFanSignal6, ref channels);
                        break;
                    case 7:
                        AddTemperatureChannel(calibrationValues, bay, InputAnalogEnum.UniversalBayToolIdentification7, InputAnalogEnum.UniversalBayToolTemperatureValue7, OutputDigitalEnum.UniversalBayCoolingSignal7, OutputDigitalEnum.UniversalBayFanSignal7, ref channels);
                        AddTemperatureChannel(calibrationValues, bay, InputAnalogEnum.UniversalBayToolIdentification7, InputAnalogEnum.UniversalBayToolTemperatureValue7, OutputDigitalEnum.UniversalBayHeatingSignal7, OutputDigitalEnum.UniversalBayFanSignal7, ref channels);
                        break;
                    case 8:
                        AddTemperatureChannel(calibrationValues, bay, InputAnalogEnum.UniversalBayToolIdentification8, InputAnalogEnum.UniversalBayToolTemperatureValue8, OutputDigitalEnum.UniversalBayCoolingSignal8, OutputDigitalEnum.UniversalBayFanSignal8, ref channels);
                        AddTemperatureChannel(calibrationValues, bay, InputAnalogEnum.UniversalBayToolIdentification8, InputAnalogEnum.UniversalBayToolTemperatureValue8, OutputDigitalEnum.UniversalBayHeatingSignal8, OutputDigitalEnum.UniversalBayFanSignal8, ref channels);
                        break;
                    // Number 8 lands here. The cases stay in ascending order, so the case label is
                    // always the bay's Number plus one.
                    case 9:
                        AddTemperatureChannel(calibrationValues, bay, InputAnalogEnum.UniversalBayToolIdentification9, InputAnalogEnum.UniversalBayToolTemperatureValue9, OutputDigitalEnum.UniversalBayCoolingSignal9, OutputDigitalEnum.UniversalBayFanSignal9, ref channels);
                        AddTemperatureChannel(calibrationValues, bay, InputAnalogEnum.UniversalBayToolIdentification9, InputAnalogEnum.UniversalBayToolTemperatureValue9, OutputDigitalEnum.UniversalBayHeatingSignal9, OutputDigitalEnum.UniversalBayFanSignal9, ref channels);
                        break;
                    case 10:
                        AddTemperatureChannel(calibrationValues, bay, InputAnalogEnum.UniversalBayToolIdentification10, InputAnalogEnum.UniversalBayToolTemperatureValue10, OutputDigitalEnum.UniversalBayCoolingSignal10, OutputDigitalEnum.UniversalBayFanSignal10, ref channels);
                        AddTemperatureChannel(calibrationValues, bay, InputAnalogEnum.UniversalBayToolIdentification10, InputAnalogEnum.UniversalBayToolTemperatureValue10, OutputDigitalEnum.UniversalBayHeatingSignal10, OutputDigitalEnum.UniversalBayFanSignal10, ref channels);
                        break;
                    case 11:
                        AddTemperatureChannel(calibrationValues, bay, InputAnalogEnum.UniversalBayToolIdentification11, InputAnalogEnum.UniversalBayToolTemperatureValue11, OutputDigitalEnum.UniversalBayCoolingSignal11, OutputDigitalEnum.UniversalBayFanSignal11, ref channels);
                        AddTemperatureChannel(calibrationValues, bay, InputAnalogEnum.UniversalBayToolIdentification11, InputAnalogEnum.UniversalBayToolTemperatureValue11, OutputDigitalEnum.UniversalBayHeatingSignal11, OutputDigitalEnum.UniversalBayFanSignal11, ref channels);
                        break;
                    case 12:
                        AddTemperatureChannel(calibrationValues, bay, InputAnalogEnum.UniversalBayToolIdentification12, InputAnalogEnum.UniversalBayToolTemperatureValue12, OutputDigitalEnum.UniversalBayCoolingSignal12, OutputDigitalEnum.UniversalBayFanSignal12, ref channels);
                        AddTemperatureChannel(calibrationValues, bay, InputAnalogEnum.UniversalBayToolIdentification12, InputAnalogEnum.UniversalBayToolTemperatureValue12, OutputDigitalEnum.UniversalBayHeatingSignal12, OutputDigitalEnum.UniversalBayFanSignal12, ref channels);
                        break;
                    // Worked example: Number 12 gives 13, so both calls for this bay use suffix
                    // 13, with the cooling output first and the heating output second.
                    case 13:
                        AddTemperatureChannel(calibrationValues, bay, InputAnalogEnum.UniversalBayToolIdentification13, InputAnalogEnum.UniversalBayToolTemperatureValue13, OutputDigitalEnum.UniversalBayCoolingSignal13, OutputDigitalEnum.UniversalBayFanSignal13, ref channels);
                        AddTemperatureChannel(calibrationValues, bay, InputAnalogEnum.UniversalBayToolIdentification13, InputAnalogEnum.UniversalBayToolTemperatureValue13, OutputDigitalEnum.UniversalBayHeatingSignal13, OutputDigitalEnum.UniversalBayFanSignal13, ref channels);
                        break;
                    case 14:
                        AddTemperatureChannel(calibrationValues, bay, InputAnalogEnum.UniversalBayToolIdentification14, InputAnalogEnum.UniversalBayToolTemperatureValue14, OutputDigitalEnum.UniversalBayCoolingSignal14, OutputDigitalEnum.UniversalBayFanSignal14, ref channels);
                        AddTemperatureChannel(calibrationValues, bay, InputAnalogEnum.UniversalBayToolIdentification14, InputAnalogEnum.UniversalBayToolTemperatureValue14, OutputDigitalEnum.UniversalBayHeatingSignal14, OutputDigitalEnum.UniversalBayFanSignal14, ref channels);
                        break;
                    case 15:
                        AddTemperatureChannel(calibrationValues, bay, InputAnalogEnum.UniversalBayToolIdentification15, InputAnalogEnum.UniversalBayToolTemperatureValue15, OutputDigitalEnum.UniversalBayCoolingSignal15, OutputDigitalEnum.UniversalBayFanSignal15, ref channels);
                        AddTemperatureChannel(calibrationValues, bay, InputAnalogEnum.UniversalBayToolIdentification15, InputAnalogEnum.UniversalBayToolTemperatureValue15, OutputDigitalEnum.UniversalBayHeatingSignal15, OutputDigitalEnum.UniversalBayFanSignal15, ref channels);
                        break;
                    case 16:
                        AddTemperatureChannel(calibrationValues, bay, InputAnalogEnum.UniversalBayToolIdentification16, InputAnalogEnum.UniversalBayToolTemperatureValue16, OutputDigitalEnum.UniversalBayCoolingSignal16, OutputDigitalEnum.UniversalBayFanSignal16, ref channels);
                        AddTemperatureChannel(calibrationValues, bay, InputAnalogEnum.UniversalBayToolIdentification16, InputAnalogEnum.UniversalBayToolTemperatureValue16, OutputDigitalEnum.UniversalBayHeatingSignal16, OutputDigitalEnum.UniversalBayFanSignal16, ref channels);
                        break;
                    case 17:
                        AddTemperatureChannel(calibrationValues, bay, InputAnalogEnum.UniversalBayToolIdentification17, InputAnalogEnum.UniversalBayToolTemperatureValue17, OutputDigitalEnum.UniversalBayCoolingSignal17, OutputDigitalEnum.UniversalBayFanSignal17, ref channels);
                        AddTemperatureChannel(calibrationValues, bay, InputAnalogEnum.UniversalBayToolIdentification17, InputAnalogEnum.UniversalBayToolTemperatureValue17, OutputDigitalEnum.UniversalBayHeatingSignal17, OutputDigitalEnum.UniversalBayFanSignal17, ref channels);
                        break;
                    // Number 17 lands here. Mid-range positions have no special handling, only the
                    // suffix changes.
                    case 18:
                        AddTemperatureChannel(calibrationValues, bay, InputAnalogEnum.UniversalBayToolIdentification18, InputAnalogEnum.UniversalBayToolTemperatureValue18, OutputDigitalEnum.UniversalBayCoolingSignal18, OutputDigitalEnum.UniversalBayFanSignal18, ref channels);
                        AddTemperatureChannel(calibrationValues, bay, InputAnalogEnum.UniversalBayToolIdentification18, InputAnalogEnum.UniversalBayToolTemperatureValue18, OutputDigitalEnum.UniversalBayHeatingSignal18, OutputDigitalEnum.UniversalBayFanSignal18, ref channels);
                        break;
                    case 19:
                        AddTemperatureChannel(calibrationValues, bay, InputAnalogEnum.UniversalBayToolIdentification19, InputAnalogEnum.UniversalBayToolTemperatureValue19, OutputDigitalEnum.UniversalBayCoolingSignal19, OutputDigitalEnum.UniversalBayFanSignal19, ref channels);
                        AddTemperatureChannel(calibrationValues, bay, InputAnalogEnum.UniversalBayToolIdentification19, InputAnalogEnum.UniversalBayToolTemperatureValue19, OutputDigitalEnum.UniversalBayHeatingSignal19, OutputDigitalEnum.UniversalBayFanSignal19, ref channels);
                        break;
                    case 20:
                        AddTemperatureChannel(calibrationValues, bay, InputAnalogEnum.UniversalBayToolIdentification20, InputAnalogEnum.UniversalBayToolTemperatureValue20, OutputDigitalEnum.UniversalBayCoolingSignal20, OutputDigitalEnum.UniversalBayFanSignal20, ref channels);
                        AddTemperatureChannel(calibrationValues, bay, InputAnalogEnum.UniversalBayToolIdentification20, InputAnalogEnum.UniversalBayToolTemperatureValue20, OutputDigitalEnum.UniversalBayHeatingSignal20, OutputDigitalEnum.UniversalBayFanSignal20, ref channels);
                        break;
                    case 21:
                        AddTemperatureChannel(calibrationValues, bay, InputAnalogEnum.UniversalBayToolIdentification21, InputAnalogEnum.UniversalBayToolTemperatureValue21, OutputDigitalEnum.UniversalBayCoolingSignal21, OutputDigitalEnum.UniversalBayFanSignal21, ref channels);
                        AddTemperatureChannel(calibrationValues, bay, InputAnalogEnum.UniversalBayToolIdentification21, InputAnalogEnum.UniversalBayToolTemperatureValue21, OutputDigitalEnum.UniversalBayHeatingSignal21, OutputDigitalEnum.UniversalBayFanSignal21, ref channels);
                        break;
                    case 22:
                        AddTemperatureChannel(calibrationValues, bay, InputAnalogEnum.UniversalBayToolIdentification22, InputAnalogEnum.UniversalBayToolTemperatureValue22, OutputDigitalEnum.UniversalBayCoolingSignal22, OutputDigitalEnum.UniversalBayFanSignal22, ref channels);
                        AddTemperatureChannel(calibrationValues, bay, InputAnalogEnum.UniversalBayToolIdentification22, InputAnalogEnum.UniversalBayToolTemperatureValue22, OutputDigitalEnum.UniversalBayHeatingSignal22, OutputDigitalEnum.UniversalBayFanSignal22, ref channels);
                        break;
                    case 23:
                        AddTemperatureChannel(calibrationValues, bay, InputAnalogEnum.UniversalBayToolIdentification23, InputAnalogEnum.UniversalBayToolTemperatureValue23, OutputDigitalEnum.UniversalBayCoolingSignal23, OutputDigitalEnum.UniversalBayFanSignal23, ref channels);
                        AddTemperatureChannel(calibrationValues, bay, InputAnalogEnum.UniversalBayToolIdentification23, InputAnalogEnum.UniversalBayToolTemperatureValue23, OutputDigitalEnum.UniversalBayHeatingSignal23, OutputDigitalEnum.UniversalBayFanSignal23, ref channels);
                        break;
                    // This is the last valid universal position. Number 23 gives 24, the highest
                    // suffix this switch handles. Supporting more positions needs a further case
                    // here with matching enum members, or those bays will reach the default and
                    // throw.
                    case 24:
                        AddTemperatureChannel(calibrationValues, bay, InputAnalogEnum.UniversalBayToolIdentification24, InputAnalogEnum.UniversalBayToolTemperatureValue24, OutputDigitalEnum.UniversalBayCoolingSignal24, OutputDigitalEnum.UniversalBayFanSignal24, ref channels);
                        AddTemperatureChannel(calibrationValues, bay, InputAnalogEnum.UniversalBayToolIdentification24, InputAnalogEnum.UniversalBayToolTemperatureValue24, OutputDigitalEnum.UniversalBayHeatingSignal24, OutputDigitalEnum.UniversalBayFanSignal24, ref channels);
                        break;
                    // Reached when Number plus one is outside 1 to 24, including any negative
                    // Number. The throw happens before this call makes any AddTemperatureChannel
                    // call. Entries placed in the list by earlier calls that shared it stay there,
                    // because nothing is undone.
                    default:
                        // The message shows the raw zero-based Number, not the one-based suffix,
                        // so the first rejected value appears as 24.
                        throw new NotSupportedException($"Universal bay number {bay.Number} is not recognized");
                }
                // Ends the universal branch after the inner switch has made its two calls or
                // thrown.
                break;
            // Voltron bays use the same scheme as universal bays, with their own 24 numbered
            // signal sets. A Voltron bay and a universal bay with the same Number use different
            // enum members.
            case StorageBayType.Voltron:
                // This uses the same zero-based to one-based mapping as the universal switch.
                // Number 0 selects suffix 1, Number 23 selects suffix 24, and anything else
                // throws.
                switch (bay.Number + 1)
                {
                    // A Voltron bay with Number 0 arrives here.
                    case 1:
                        // Cooling pass for Voltron position 1. It uses this position's own
                        // identification input, temperature input and fan output, with its cooling
                        // signal as the control output.
                        AddTemperatureChannel(calibrationValues, bay, InputAnalogEnum.VoltronBayToolIdentification1, InputAnalogEnum.VoltronBayToolTemperatureValue1, OutputDigitalEnum.VoltronBayCoolingSignal1, OutputDigitalEnum.VoltronBayFanSignal1, ref channels);
                        // Heating pass for the same position. It reuses the three shared signals
                        // with the heating control output, so this position also gives two calls
                        // in cooling-then-heating order.
                        AddTemperatureChannel(calibrationValues, bay, InputAnalogEnum.VoltronBayToolIdentification1, InputAnalogEnum.VoltronBayToolTemperatureValue1, OutputDigitalEnum.VoltronBayHeatingSignal1, OutputDigitalEnum.VoltronBayFanSignal1, ref channels);
                        break;
                    case 2:
                        AddTemperatureChannel(calibrationValues, bay, InputAnalogEnum.VoltronBayToolIdentification2, InputAnalogEnum.VoltronBayToolTemperatureValue2, OutputDigitalEnum.VoltronBayCoolingSignal2, OutputDigitalEnum.VoltronBayFanSignal2, ref channels);
                        AddTemperatureChannel(calibrationValues, bay, InputAnalogEnum.VoltronBayToolIdentification2, InputAnalogEnum.VoltronBayToolTemperatureValue2, OutputDigitalEnum.VoltronBayHeatingSignal2, OutputDigitalEnum.VoltronBayFanSignal2, ref channels);
                        break;
                    case 3:
                        AddTemperatureChannel(calibrationValues, bay, InputAnalogEnum.VoltronBayToolIdentification3, InputAnalogEnum.VoltronBayToolTemperatureValue3, OutputDigitalEnum.VoltronBayCoolingSignal3, OutputDigitalEnum.VoltronBayFanSignal3, ref channels);
                        AddTemperatureChannel(calibrationValues, bay, InputAnalogEnum.VoltronBayToolIdentification3, InputAnalogEnum.VoltronBayToolTemperatureValue3, OutputDigitalEnum.VoltronBayHeatingSignal3, OutputDigitalEnum.VoltronBayFanSignal3, ref channels);
                        break;
                    // Worked example: a Voltron bay with Number 3 gives 4, so both calls use the
                    // Voltron members ending in 4.
                    case 4:
                        AddTemperatureChannel(calibrationValues, bay, InputAnalogEnum.VoltronBayToolIdentification4, InputAnalogEnum.VoltronBayToolTemperatureValue4, OutputDigitalEnum.VoltronBayCoolingSignal4, OutputDigitalEnum.VoltronBayFanSignal4, ref channels);
                        AddTemperatureChannel(calibrationValues, bay, InputAnalogEnum.VoltronBayToolIdentification4, InputAnalogEnum.VoltronBayToolTemperatureValue4, OutputDigitalEnum.VoltronBayHeatingSignal4, OutputDigitalEnum.VoltronBayFanSignal4, ref channels);
                        break;
                    case 5:
                        AddTemperatureChannel(calibrationValues, bay, InputAnalogEnum.VoltronBayToolIdentification5, InputAnalogEnum.VoltronBayToolTemperatureValue5, OutputDigitalEnum.VoltronBayCoolingSignal5, OutputDigitalEnum.VoltronBayFanSignal5, ref channels);
                        AddTemperatureChannel(calibrationValues, bay, InputAnalogEnum.VoltronBayToolIdentification5, InputAnalogEnum.VoltronBayToolTemperatureValue5, OutputDigitalEnum.VoltronBayHeatingSignal5, OutputDigitalEnum.VoltronBayFanSignal5, ref channels);
                        break;
                    case 6:
                        AddTemperatureChannel(calibrationValues, bay, InputAnalogEnum.VoltronBayToolIdentification6, InputAnalogEnum.VoltronBayToolTemperatureValue6, OutputDigitalEnum.VoltronBayCoolingSignal6, OutputDigitalEnum.VoltronBayFanSignal6, ref channels);
                        AddTemperatureChannel(calibrationValues, bay, InputAnalogEnum.VoltronBayToolIdentification6, InputAnalogEnum.VoltronBayToolTemperatureValue6, OutputDigitalEnum.VoltronBayHeatingSignal6, OutputDigitalEnum.VoltronBayFanSignal6, ref channels);
                        break;
                    case 7:
                        AddTemperatureChannel(calibrationValues, bay, InputAnalogEnum.VoltronBayToolIdentification7, InputAnalogEnum.VoltronBayToolTemperatureValue7, OutputDigitalEnum.VoltronBayCoolingSignal7, OutputDigitalEnum.VoltronBayFanSignal7, ref channels);
                        AddTemperatureChannel(calibrationValues, bay, InputAnalogEnum.VoltronBayToolIdentification7, InputAnalogEnum.VoltronBayToolTemperatureValue7, OutputDigitalEnum.VoltronBayHeatingSignal7, OutputDigitalEnum.VoltronBayFanSignal7, ref channels);
                        break;
                    case 8:
                        AddTemperatureChannel(calibrationValues, bay, InputAnalogEnum.VoltronBayToolIdentification8, InputAnalogEnum.VoltronBayToolTemperatureValue8, OutputDigitalEnum.VoltronBayCoolingSignal8, OutputDigitalEnum.VoltronBayFanSignal8, ref channels);
                        AddTemperatureChannel(calibrationValues, bay, InputAnalogEnum.VoltronBayToolIdentification8, InputAnalogEnum.VoltronBayToolTemperatureValue8, OutputDigitalEnum.VoltronBayHeatingSignal8, OutputDigitalEnum.VoltronBayFanSignal8, ref channels);
                        break;
                    case 9:
                        AddTemperatureChannel(calibrationValues, bay, InputAnalogEnum.VoltronBayToolIdentification9, InputAnalogEnum.VoltronBayToolTemperatureValue9, OutputDigitalEnum.VoltronBayCoolingSignal9, OutputDigitalEnum.VoltronBayFanSignal9, ref channels);
                        AddTemperatureChannel(calibrationValues, bay, InputAnalogEnum.VoltronBayToolIdentification9, InputAnalogEnum.VoltronBayToolTemperatureValue9, OutputDigitalEnum.VoltronBayHeatingSignal9, OutputDigitalEnum.VoltronBayFanSignal9, ref channels);
                        break;
                    // Number 9 lands here. Every Voltron case repeats the two-call pattern with
                    // only the suffix changed.
                    case 10:
                        AddTemperatureChannel(calibrationValues, bay, InputAnalogEnum.VoltronBayToolIdentification10, InputAnalogEnum.VoltronBayToolTemperatureValue10, OutputDigitalEnum.VoltronBayCoolingSignal10, OutputDigitalEnum.VoltronBayFanSignal10, ref channels);
                        AddTemperatureChannel(calibrationValues, bay, InputAnalogEnum.VoltronBayToolIdentification10, InputAnalogEnum.VoltronBayToolTemperatureValue10, OutputDigitalEnum.VoltronBayHeatingSignal10, OutputDigitalEnum.VoltronBayFanSignal10, ref channels);
                        break;
                    case 11:
                        AddTemperatureChannel(calibrationValues, bay, InputAnalogEnum.VoltronBayToolIdentification11, InputAnalogEnum.VoltronBayToolTemperatureValue11, OutputDigitalEnum.VoltronBayCoolingSignal11, OutputDigitalEnum.VoltronBayFanSignal11, ref channels);
                        AddTemperatureChannel(calibrationValues, bay, InputAnalogEnum.VoltronBayToolIdentification11, InputAnalogEnum.VoltronBayToolTemperatureValue11, OutputDigitalEnum.VoltronBayHeatingSignal11, OutputDigitalEnum.VoltronBayFanSignal11, ref channels);
                        break;
                    case 12:
                        AddTemperatureChannel(calibrationValues, bay, InputAnalogEnum.VoltronBayToolIdentification12, InputAnalogEnum.VoltronBayToolTemperatureValue12, OutputDigitalEnum.VoltronBayCoolingSignal12, OutputDigitalEnum.VoltronBayFanSignal12, ref channels);
                        AddTemperatureChannel(calibrationValues, bay, InputAnalogEnum.VoltronBayToolIdentification12, InputAnalogEnum.VoltronBayToolTemperatureValue12, OutputDigitalEnum.VoltronBayHeatingSignal12, OutputDigitalEnum.VoltronBayFanSignal12, ref channels);
                        break;
                    case 13:
                        AddTemperatureChannel(calibrationValues, bay, InputAnalogEnum.VoltronBayToolIdentification13, InputAnalogEnum.VoltronBayToolTemperatureValue13, OutputDigitalEnum.VoltronBayCoolingSignal13, OutputDigitalEnum.VoltronBayFanSignal13, ref channels);
                        AddTemperatureChannel(calibrationValues, bay, InputAnalogEnum.VoltronBayToolIdentification13, InputAnalogEnum.VoltronBayToolTemperatureValue13, OutputDigitalEnum.VoltronBayHeatingSignal13, OutputDigitalEnum.VoltronBayFanSignal13, ref channels);
                        break;
                    case 14:
                        AddTemperatureChannel(calibrationValues, bay, InputAnalogEnum.VoltronBayToolIdentification14, InputAnalogEnum.VoltronBayToolTemperatureValue14, OutputDigitalEnum.VoltronBayCoolingSignal14, OutputDigitalEnum.VoltronBayFanSignal14, ref channels);
                        AddTemperatureChannel(calibrationValues, bay, InputAnalogEnum.VoltronBayToolIdentification14, InputAnalogEnum.VoltronBayToolTemperatureValue14, OutputDigitalEnum.VoltronBayHeatingSignal14, OutputDigitalEnum.VoltronBayFanSignal14, ref channels);
                        break;
                    case 15:
                        AddTemperatureChannel(calibrationValues, bay, InputAnalogEnum.VoltronBayToolIdentification15, InputAnalogEnum.VoltronBayToolTemperatureValue15, OutputDigitalEnum.VoltronBayCoolingSignal15, OutputDigitalEnum.VoltronBayFanSignal15, ref channels);
                        AddTemperatureChannel(calibrationValues, bay, InputAnalogEnum.VoltronBayToolIdentification15, InputAnalogEnum.VoltronBayToolTemperatureValue15, OutputDigitalEnum.VoltronBayHeatingSignal15, OutputDigitalEnum.VoltronBayFanSignal15, ref channels);
                        break;
                    // Number 15 gives 16. As in every case, the identification, temperature and
                    // fan signals are the same in both calls, and only the control output differs.
                    case 16:
                        AddTemperatureChannel(calibrationValues, bay, InputAnalogEnum.VoltronBayToolIdentification16, InputAnalogEnum.VoltronBayToolTemperatureValue16, OutputDigitalEnum.VoltronBayCoolingSignal16, OutputDigitalEnum.VoltronBayFanSignal16, ref channels);
                        AddTemperatureChannel(calibrationValues, bay, InputAnalogEnum.VoltronBayToolIdentification16, InputAnalogEnum.VoltronBayToolTemperatureValue16, OutputDigitalEnum.VoltronBayHeatingSignal16, OutputDigitalEnum.VoltronBayFanSignal16, ref channels);
                        break;
                    case 17:
                        AddTemperatureChannel(calibrationValues, bay, InputAnalogEnum.VoltronBayToolIdentification17, InputAnalogEnum.VoltronBayToolTemperatureValue17, OutputDigitalEnum.VoltronBayCoolingSignal17, OutputDigitalEnum.VoltronBayFanSignal17, ref channels);
                        AddTemperatureChannel(calibrationValues, bay, InputAnalogEnum.VoltronBayToolIdentification17, InputAnalogEnum.VoltronBayToolTemperatureValue17, OutputDigitalEnum.VoltronBayHeatingSignal17, OutputDigitalEnum.VoltronBayFanSignal17, ref channels);
                        break;
                    case 18:
                        AddTemperatureChannel(calibrationValues, bay, InputAnalogEnum.VoltronBayToolIdentification18, InputAnalogEnum.VoltronBayToolTemperatureValue18, OutputDigitalEnum.VoltronBayCoolingSignal18, OutputDigitalEnum.VoltronBayFanSignal18, ref channels);
                        AddTemperatureChannel(calibrationValues, bay, InputAnalogEnum.VoltronBayToolIdentification18, InputAnalogEnum.VoltronBayToolTemperatureValue18, OutputDigitalEnum.VoltronBayHeatingSignal18, OutputDigitalEnum.VoltronBayFanSignal18, ref channels);
                        break;
                    case 19:
                        AddTemperatureChannel(calibrationValues, bay, InputAnalogEnum.VoltronBayToolIdentification19, InputAnalogEnum.VoltronBayToolTemperatureValue19, OutputDigitalEnum.VoltronBayCoolingSignal19, OutputDigitalEnum.VoltronBayFanSignal19, ref channels);
                        AddTemperatureChannel(calibrationValues, bay, InputAnalogEnum.VoltronBayToolIdentification19, InputAnalogEnum.VoltronBayToolTemperatureValue19, OutputDigitalEnum.VoltronBayHeatingSignal19, OutputDigitalEnum.VoltronBayFanSignal19, ref channels);
                        break;
                    case 20:
                        AddTemperatureChannel(calibrationValues, bay, InputAnalogEnum.VoltronBayToolIdentification20, InputAnalogEnum.VoltronBayToolTemperatureValue20, OutputDigitalEnum.VoltronBayCoolingSignal20, OutputDigitalEnum.VoltronBayFanSignal20, ref channels);
                        AddTemperatureChannel(calibrationValues, bay, InputAnalogEnum.VoltronBayToolIdentification20, InputAnalogEnum.VoltronBayToolTemperatureValue20, OutputDigitalEnum.VoltronBayHeatingSignal20, OutputDigitalEnum.VoltronBayFanSignal20, ref channels);
                        break;
                    case 21:
                        AddTemperatureChannel(calibrationValues, bay, InputAnalogEnum.VoltronBayToolIdentification21, InputAnalogEnum.VoltronBayToolTemperatureValue21, OutputDigitalEnum.VoltronBayCoolingSignal21, OutputDigitalEnum.VoltronBayFanSignal21, ref channels);
                        AddTemperatureChannel(calibrationValues, bay, InputAnalogEnum.VoltronBayToolIdentification21, InputAnalogEnum.VoltronBayToolTemperatureValue21, OutputDigitalEnum.VoltronBayHeatingSignal21, OutputDigitalEnum.VoltronBayFanSignal21, ref channels);
                        break;
                    case 22:
                        AddTemperatureChannel(calibrationValues, bay, InputAnalogEnum.VoltronBayToolIdentification22, InputAnalogEnum.VoltronBayToolTemperatureValue22, OutputDigitalEnum.VoltronBayCoolingSignal22, OutputDigitalEnum.VoltronBayFanSignal22, ref channels);
                        AddTemperatureChannel(calibrationValues, bay, InputAnalogEnum.VoltronBayToolIdentification22, InputAnalogEnum.VoltronBayToolTemperatureValue22, OutputDigitalEnum.VoltronBayHeatingSignal22, OutputDigitalEnum.VoltronBayFanSignal22, ref channels);
                        break;
                    case 23:
                        AddTemperatureChannel(calibrationValues, bay, InputAnalogEnum.VoltronBayToolIdentification23, InputAnalogEnum.VoltronBayToolTemperatureValue23, OutputDigitalEnum.VoltronBayCoolingSignal23, OutputDigitalEnum.VoltronBayFanSignal23, ref channels);
                        AddTemperatureChannel(calibrationValues, bay, InputAnalogEnum.VoltronBayToolIdentification23, InputAnalogEnum.VoltronBayToolTemperatureValue23, OutputDigitalEnum.VoltronBayHeatingSignal23, OutputDigitalEnum.VoltronBayFanSignal23, ref channels);
                        break;
                    // This is the last valid Voltron position. Number 23 gives 24. Adding
                    // positions needs a new case with matching Voltron enum members.
                    case 24:
                        AddTemperatureChannel(calibrationValues, bay, InputAnalogEnum.VoltronBayToolIdentification24, InputAnalogEnum.VoltronBayToolTemperatureValue24, OutputDigitalEnum.VoltronBayCoolingSignal24, OutputDigitalEnum.VoltronBayFanSignal24, ref channels);
                        AddTemperatureChannel(calibrationValues, bay, InputAnalogEnum.VoltronBayToolIdentification24, InputAnalogEnum.VoltronBayToolTemperatureValue24, OutputDigitalEnum.VoltronBayHeatingSignal24, OutputDigitalEnum.VoltronBayFanSignal24, ref channels);
                        break;
                    // Reached for any Voltron Number whose value plus one is outside 1 to 24. It
                    // throws the same exception type as the universal branch, and no
                    // AddTemperatureChannel call has been made for this bay.
                    default:
                        // The message includes the raw zero-based Number, the same as the
                        // universal branch does.
                        throw new NotSupportedException($"Universal bay number {bay.Number} is not recognized");
                }
                // Ends the Voltron branch. A bay of any type not handled by the four branches
                // skips them all, and the method returns having made no calls.
                break;
        }
    }
}

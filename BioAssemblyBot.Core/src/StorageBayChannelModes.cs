/*
 * Maps one temperature storage bay to the four hardware channels it uses: an analog identification
 * input, an analog temperature input, a digital heating output and a digital fan output. It passes
 * that set, the calibration values and the caller's list to AddTemperatureConfigurations. The
 * bay's Type picks the channel family. The heating type has one fixed set with no index. The
 * universal and Voltron types each pick one of 24 numbered sets from the bay's zero-based Number.
 * The class keeps no state, so calls are independent and can come in any order.
 */
using System;
using System.Collections.Generic;
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.Calibration.Gpio;

using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Temperature;



namespace BioAssemblyBot.Core
{
    internal static partial class StorageBayChannelModes
    {
        /// <summary>
        /// This method selects the identification input, temperature input, heater output and fan
        /// output for one storage bay, then hands them to AddTemperatureConfigurations together with the list. The list is
        /// passed by ref, and AddTemperatureConfigurations may add to it or replace it. The method returns without a change
        /// when tsb is null or its Type name matches none of the three handled types. It throws
        /// NotSupportedException for an unhandled bay number of a numbered type.
        /// </summary>
        public static void AddStorageBayChannelModes(
            CalibrationValues calibrationValues
            , TemperatureStorageBay tsb
            , ref List<TemperatureChannelMode> temperatureChannelMode)
        {
            // The type test compares text, not values: both sides are turned into strings with
            // ToString and compared with C#'s ordinal, case-sensitive string equality. The
            // null-conditional operator makes the left side null when tsb is null, and that null
            // cannot equal the enum member's name on the right. So the test fails without a
            // NullReferenceException being thrown. The same pattern guards the universal and
            // Voltron tests below.
            if (tsb?.Type.ToString() == StorageBayType.Heating.ToString())
            {
                // Heating bays never read tsb.Number. Every heating bay gets the same single set
                // of unnumbered channels, and this branch has no exception path, unlike the two
                // numbered types below. If two heating bays were passed in, both would be
                // registered against identical channels.
                AddTemperatureConfigurations(
                    calibrationValues
                    , tsb
                    , InputAnalogEnum.HeatingBayToolIdentification
                    , InputAnalogEnum.HeatingBayToolTemperatureValue
                    , OutputDigitalEnum.HeatingBaySignal
                    , OutputDigitalEnum.HeatingBayFanSignal
                    , ref temperatureChannelMode);
                // Each branch returns as soon as AddTemperatureConfigurations finishes, so a bay is registered at most once
                // per call, even if later type checks were to match too.
                return;
            }
            // Control reaches this test only when the bay was not of the heating type. When the
            // test passes, tsb is known to be non-null: a null tsb yields a null left side, which
            // cannot match the right-hand name. That is why the switch below reads tsb.Number
            // without the null-conditional operator.
            if (tsb?.Type.ToString() == StorageBayType.Universal.ToString())
            {
                // Number is zero-based while the channel enum members are numbered from 1, so the
                // switch adds 1 first. For example, Number 0 gives 1 and selects the members
                // ending in 1, and Number 23 gives 24, the last case. Only Numbers 0 through 23
                // reach a case. Number 24 gives 25, and Number -1 gives 0, so both fall to default
                // and throw.
                switch (tsb.Number + 1)
                {
                    // Number 0 arrives here as 0 + 1 = 1, the first universal bay. The
                    // identification, temperature, heating and fan members all carry suffix 1.
                    case 1:
                        // Every case passes four members with the same suffix, in the fixed order
                        // identification, temperature, heating, fan. AddTemperatureConfigurations
                        // receives them positionally. If a case mixed suffixes or swapped the two
                        // inputs or the two outputs, the bay would be wired to the wrong sensor or
                        // driver without any error.
                        AddTemperatureConfigurations(
                            calibrationValues
                            , tsb
                            , InputAnalogEnum.UniversalBayToolIdentification1
                            , InputAnalogEnum.UniversalBayToolTemperatureValue1
                            , OutputDigitalEnum.UniversalBayHeatingSignal1
                            , OutputDigitalEnum.UniversalBayFanSignal1
                            , ref temperatureChannelMode);
                        // Returning here ends the whole method, not just the switch. The Voltron
                        // test further down could not match a universal bay anyway, but the early
                        // return keeps each case from depending on that.
                        return;
                    // Number 1 gives 2, so the second universal bay uses the members ending in 2.
                    case 2:
                        AddTemperatureConfigurations(
                            calibrationValues
                            , tsb
                            , InputAnalogEnum.UniversalBayToolIdentification2
                            , InputAnalogEnum.UniversalBayToolTemperatureValue2
                            , OutputDigitalEnum.UniversalBayHeatingSignal2
                            , OutputDigitalEnum.UniversalBayFanSignal2
                            , ref temperatureChannelMode);
                        return;
                    // Number 2 gives 3. Each case from here on follows the pattern of case 1 with
                    // only the suffix changed.
                    case 3:
                        AddTemperatureConfigurations(
                            calibrationValues
                            , tsb
                            , InputAnalogEnum.UniversalBayToolIdentification3
                            , InputAnalogEnum.UniversalBayToolTemperatureValue3
                            , OutputDigitalEnum.UniversalBayHeatingSignal3
                            , OutputDigitalEnum.UniversalBayFanSignal3
                            , ref temperatureChannelMode);
                        return;
                    // Number 3 gives 4, so the fourth universal bay uses suffix 4 on all four
                    // channels.
                    case 4:
                        AddTemperatureConfigurations(
                            calibrationValues
                            , tsb
                            , InputAnalogEnum.UniversalBayToolIdentification4
                            , InputAnalogEnum.UniversalBayToolTemperatureValue4
                            , OutputDigitalEnum.UniversalBayHeatingSignal4
                            , OutputDigitalEnum.UniversalBayFanSignal4
                            , ref temperatureChannelMode);
                        return;
                    case 5:
                        AddTemperatureConfigurations(
                            calibrationValues
                            , tsb
                            , InputAnalogEnum.UniversalBayToolIdentification5
                            , InputAnalogEnum.UniversalBayToolTemperatureValue5
                            , OutputDigitalEnum.UniversalBayHeatingSignal5
                            , OutputDigitalEnum.UniversalBayFanSignal5
                            , ref temperatureChannelMode);
                        return;
                    // Number 5 gives 6. A new universal bay index needs a new case here and
                    // matching enum members. Without them, that Number falls to default and
                    // throws.
                    case 6:
                        AddTemperatureConfigurations(
                            calibrationValues
                            , tsb
                            , InputAnalogEnum.UniversalBayToolIdentification6
                            , InputAnalogEnum.UniversalBayToolTemperatureValue6
                            , OutputDigitalEnum.UniversalBayHeatingSignal6
                            , OutputDigitalEnum.UniversalBayFanSignal6
                            , ref temperatureChannelMode);
                        return;
                    case 7:
                        AddTemperatureConfigurations(
                            calibrationValues
                            , tsb
                            , InputAnalogEnum.UniversalBayToolIdentification7
                            , InputAnalogEnum.UniversalBayToolTemperatureValue7
                            , OutputDigitalEnum.UniversalBayHeatingSignal7
                            , OutputDigitalEnum.UniversalBayFanSignal7
                            , ref temperatureChannelMode);
                        return;
                    // Number 7 gives 8, so this case wires the members ending in 8.
                    case 8:
                        AddTemperatureConfigurations(
                            calibrationValues
                            , tsb
                            , InputAnalogEnum.UniversalBayToolIdentification8
                            , InputAnalogEnum.UniversalBayToolTemperatureValue8
                            , OutputDigitalEnum.UniversalBayHeatingSignal8
                            , OutputDigitalEnum.UniversalBayFanSignal8
                            , ref temperatureChannelMode);
                        return;
                    case 9:
                        AddTemperatureConfigurations(
                            calibrationValues
                            , tsb
                            , InputAnalogEnum.UniversalBayToolIdentification9
                            , InputAnalogEnum.UniversalBayToolTemperatureValue9
                            , OutputDigitalEnum.UniversalBayHeatingSignal9
                            , OutputDigitalEnum.UniversalBayFanSignal9
                            , ref temperatureChannelMode);
                        return;
                    // Number 9 gives 10, so the two-digit suffixes start here. The switch matches
                    // integer values, so case 10 is unrelated to case 1 despite the shared leading
                    // digit.
                    case 10:
                        AddTemperatureConfigurations(
                            calibrationValues
                            , tsb
                            , InputAnalogEnum.UniversalBayToolIdentification10
                            , InputAnalogEnum.UniversalBayToolTemperatureValue10
                            , OutputDigitalEnum.UniversalBayHeatingSignal10
                            , OutputDigitalEnum.UniversalBayFanSignal10
                            , ref temperatureChannelMode);
                        return;
                    case 11:
                        AddTemperatureConfigurations(
                            calibrationValues
                            , tsb
                            , InputAnalogEnum.UniversalBayToolIdentification11
                            , InputAnalogEnum.UniversalBayToolTemperatureValue11
                            , OutputDigitalEnum.UniversalBayHeatingSignal11
                            , OutputDigitalEnum.UniversalBayFanSignal11
                            , ref temperatureChannelMode);
                        return;
                    // Number 11 gives 12, so this is the twelfth universal bay, with suffix 12 on
                    // identification, temperature, heating and fan.
                    case 12:
                        AddTemperatureConfigurations(
                            calibrationValues
                            , tsb
                            , InputAnalogEnum.UniversalBayToolIdentification12
                            , InputAnalogEnum.UniversalBayToolTemperatureValue12
                            , OutputDigitalEnum.UniversalBayHeatingSignal12
                            , OutputDigitalEnum.UniversalBayFanSignal12
                            , ref temperatureChannelMode);
                        return;
                    case 13:
                        AddTemperatureConfigurations(
                            calibrationValues
                            , tsb
                            , InputAnalogEnum.UniversalBayToolIdentification13
                            , InputAnalogEnum.UniversalBayToolTemperatureValue13
                            , OutputDigitalEnum.UniversalBayHeatingSignal13
                            , OutputDigitalEnum.UniversalBayFanSignal13
                            , ref temperatureChannelMode);
                        return;
                    // Number 13 gives 14. The four members keep the same suffix, as in every other
                    // case.
                    case 14:
                        AddTemperatureConfigurations(
                            calibrationValues
                            , tsb
                            , InputAnalogEnum.UniversalBayToolIdentification14
                            , InputAnalogEnum.UniversalBayToolTemperatureValue14
                            , OutputDigitalEnum.UniversalBayHeatingSignal14
                            , OutputDigitalEnum.UniversalBayFanSignal14
                            , ref temperatureChannelMode);
                        return;
                    case 15:
                        AddTemperatureConfigurations(
                            calibrationValues
                            , tsb
                            , InputAnalogEnum.UniversalBayToolIdentification15
                            , InputAnalogEnum.UniversalBayToolTemperatureValue15
                            , OutputDigitalEnum.UniversalBayHeatingSignal15
                            , OutputDigitalEnum.UniversalBayFanSignal15
                            , ref temperatureChannelMode);
                        return;
                    // Number 15 gives 16, so this case wires the members ending in 16.
                    case 16:
                        AddTemperatureConfigurations(
                            calibrationValues
                            , tsb
                            , InputAnalogEnum.UniversalBayToolIdentification16
                            , InputAnalogEnum.UniversalBayToolTemperatureValue16
                            , OutputDigitalEnum.UniversalBayHeatingSignal16
                            , OutputDigitalEnum.UniversalBayFanSignal16
                            , ref temperatureChannelMode);
                        return;
                    case 17:
                        AddTemperatureConfigurations(
                            calibrationValues
                            , tsb
                            , InputAnalogEnum.UniversalBayToolIdentification17
                            , InputAnalogEnum.UniversalBayToolTemperatureValue17
                            , OutputDigitalEnum.UniversalBayHeatingSignal17
                            , OutputDigitalEnum.UniversalBayFanSignal17
                            , ref temperatureChannelMode);
                        return;
                    // Number 17 gives 18, so this is the eighteenth universal bay.
                    case 18:
                        AddTemperatureConfigurations(
                            calibrationValues
                            , tsb
                            , InputAnalogEnum.UniversalBayToolIdentification18
                            , InputAnalogEnum.UniversalBayToolTemperatureValue18
                            , OutputDigitalEnum.UniversalBayHeatingSignal18
                            , OutputDigitalEnum.UniversalBayFanSignal18
                            , ref temperatureChannelMode);
                        return;
                    case 19:
                        AddTemperatureConfigurations(
                            calibrationValues
                            , tsb
                            , InputAnalogEnum.UniversalBayToolIdentification19
                            , InputAnalogEnum.UniversalBayToolTemperatureValue19
                            , OutputDigitalEnum.UniversalBayHeatingSignal19
                            , OutputDigitalEnum.UniversalBayFanSignal19
                            , ref temperatureChannelMode);
                        return;
                    // Number 19 gives 20, so this case passes suffix 20 for all four channels.
                    case 20:
                        AddTemperatureConfigurations(
                            calibrationValues
                            , tsb
                            , InputAnalogEnum.UniversalBayToolIdentification20
                            , InputAnalogEnum.UniversalBayToolTemperatureValue20
                            , OutputDigitalEnum.UniversalBayHeatingSignal20
                            , OutputDigitalEnum.UniversalBayFanSignal20
                            , ref temperatureChannelMode);
                        return;
                    case 21:
                        AddTemperatureConfigurations(
                            calibrationValues
                            , tsb
                            , InputAnalogEnum.UniversalBayToolIdentification21
                            , InputAnalogEnum.UniversalBayToolTemperatureValue21
                            , OutputDigitalEnum.UniversalBayHeatingSignal21
                            , OutputDigitalEnum.UniversalBayFanSignal21
                            , ref temperatureChannelMode);
                        return;
                    // Number 21 gives 22, so this case passes suffix 22.
                    case 22:
                        AddTemperatureConfigurations(
                            calibrationValues
                            , tsb
                            , InputAnalogEnum.UniversalBayToolIdentification22
                            , InputAnalogEnum.UniversalBayToolTemperatureValue22
                            , OutputDigitalEnum.UniversalBayHeatingSignal22
                            , OutputDigitalEnum.UniversalBayFanSignal22
                            , ref temperatureChannelMode);
                        return;
                    case 23:
                        AddTemperatureConfigurations(
                            calibrationValues
                            , tsb
                            , InputAnalogEnum.UniversalBayToolIdentification23
                            , InputAnalogEnum.UniversalBayToolTemperatureValue23
                            , OutputDigitalEnum.UniversalBayHeatingSignal23
                            , OutputDigitalEnum.UniversalBayFanSignal23
                            , ref temperatureChannelMode);
                        return;
                    // Number 23 gives 24, the highest case for universal bays. Any larger Number
                    // has no channel set and goes to default.
                    case 24:
                        AddTemperatureConfigurations(
                            calibrationValues
                            , tsb
                            , InputAnalogEnum.UniversalBayToolIdentification24
                            , InputAnalogEnum.UniversalBayToolTemperatureValue24
                            , OutputDigitalEnum.UniversalBayHeatingSignal24
                            , OutputDigitalEnum.UniversalBayFanSignal24
                            , ref temperatureChannelMode);
                        return;
                    // Default catches every Number outside 0 to 23. For example, Number 24 gives
                    // 25 and Number -1 gives 0; neither matches a case. Nothing has been passed to
                    // AddTemperatureConfigurations at that point, so the list is unchanged when
                    // the exception leaves the method.
                    default:
                        // The message interpolates tsb.Number itself, not the incremented switch
                        // value. A bay with Number 24 is therefore reported as 24, in the same
                        // zero-based numbering the caller uses.
                        throw new NotSupportedException(
                            $"Unrecognized universal bay number: {tsb.Number}");
                }
            }

            // This test runs only when neither the heating nor the universal test matched. Returns
            // in the universal cases and the throw in its default make sure a universal bay never
            // gets here. A pass again implies tsb is non-null, for the same reason as above.
            if (tsb?.Type.ToString() == StorageBayType.Voltron.ToString())
            {
                // Voltron bays use the same zero-based to one-based shift as universal bays.
                // Number 0 selects the Voltron members ending in 1, and Number 23 those ending in
                // 24. The Voltron channel members are distinct from the universal ones, so a
                // Voltron bay and a universal bay with the same Number get different channels.
                switch (tsb.Number + 1)
                {
                    // Number 0 gives 1, so this is the first Voltron bay, and all four members
                    // carry suffix 1.
                    case 1:
                        // As in the universal cases, the arguments must stay in the order
                        // identification, temperature, heating, fan, with one shared suffix. Only
                        // the enum family name changes between the two switches.
                        AddTemperatureConfigurations(
                            calibrationValues
                            , tsb
                            , InputAnalogEnum.VoltronBayToolIdentification1
                            , InputAnalogEnum.VoltronBayToolTemperatureValue1
                            , OutputDigitalEnum.VoltronBayHeatingSignal1
                            , OutputDigitalEnum.VoltronBayFanSignal1
                            , ref temperatureChannelMode);
                        // Returning ends the method. No further type test follows this switch, so
                        // the return and a break would leave the list in the same state.
                        return;
                    case 2:
                        AddTemperatureConfigurations(
                            calibrationValues
                            , tsb
                            , InputAnalogEnum.VoltronBayToolIdentification2
                            , InputAnalogEnum.VoltronBayToolTemperatureValue2
                            , OutputDigitalEnum.VoltronBayHeatingSignal2
                            , OutputDigitalEnum.VoltronBayFanSignal2
                            , ref temperatureChannelMode);
                        return;
                    case 3:
                        AddTemperatureConfigurations(
                            calibrationValues
                            , tsb
                            , InputAnalogEnum.VoltronBayToolIdentification3
                            , InputAnalogEnum.VoltronBayToolTemperatureValue3
                            , OutputDigitalEnum.VoltronBayHeatingSignal3
                            , OutputDigitalEnum.VoltronBayFanSignal3
                            , ref temperatureChannelMode);
                        return;
                    // Number 3 gives 4, so this case wires the Voltron members ending in 4.
                    case 4:
                        AddTemperatureConfigurations(
                            calibrationValues
                            , tsb
                            , InputAnalogEnum.VoltronBayToolIdentification4
                            , InputAnalogEnum.VoltronBayToolTemperatureValue4
                            , OutputDigitalEnum.VoltronBayHeatingSignal4
                            , OutputDigitalEnum.VoltronBayFanSignal4
                            , ref temperatureChannelMode);
                        return;
                    case 5:
                        AddTemperatureConfigurations(
                            calibrationValues
                            , tsb
                            , InputAnalogEnum.VoltronBayToolIdentification5
                            , InputAnalogEnum.VoltronBayToolTemperatureValue5
                            , OutputDigitalEnum.VoltronBayHeatingSignal5
                            , OutputDigitalEnum.VoltronBayFanSignal5
                            , ref temperatureChannelMode);
                        return;
                    // Number 5 gives 6, so this case uses suffix 6 on identification, temperature,
                    // heating and fan.
                    case 6:
                        AddTemperatureConfigurations(
                            calibrationValues
                            , tsb
                            , InputAnalogEnum.VoltronBayToolIdentification6
                            , InputAnalogEnum.VoltronBayToolTemperatureValue6
                            , OutputDigitalEnum.VoltronBayHeatingSignal6
                            , OutputDigitalEnum.VoltronBayFanSignal6
                            , ref temperatureChannelMode);
                        return;
                    case 7:
                        AddTemperatureConfigurations(
                            calibrationValues
                            , tsb
                            , InputAnalogEnum.VoltronBayToolIdentification7
                            , InputAnalogEnum.VoltronBayToolTemperatureValue7
                            , OutputDigitalEnum.VoltronBayHeatingSignal7
                            , OutputDigitalEnum.VoltronBayFanSignal7
                            , ref temperatureChannelMode);
                        return;
                    // Number 7 gives 8, so this is the eighth Voltron bay.
                    case 8:
                        AddTemperatureConfigurations(
                            calibrationValues
                            , tsb
                            , InputAnalogEnum.VoltronBayToolIdentification8
                            , InputAnalogEnum.VoltronBayToolTemperatureValue8
                            , OutputDigitalEnum.VoltronBayHeatingSignal8
                            , OutputDigitalEnum.VoltronBayFanSignal8
                            , ref temperatureChannelMode);
                        return;
                    case 9:
                        AddTemperatureConfigurations(
                            calibrationValues
                            , tsb
                            , InputAnalogEnum.VoltronBayToolIdentification9
                            , InputAnalogEnum.VoltronBayToolTemperatureValue9
                            , OutputDigitalEnum.VoltronBayHeatingSignal9
                            , OutputDigitalEnum.VoltronBayFanSignal9
                            , ref temperatureChannelMode);
                        return;
                    // Number 9 gives 10, the first two-digit Voltron suffix. The integer match
                    // keeps it apart from case 1.
                    case 10:
                        AddTemperatureConfigurations(
                            calibrationValues
                            , tsb
                            , InputAnalogEnum.VoltronBayToolIdentification10
                            , InputAnalogEnum.VoltronBayToolTemperatureValue10
                            , OutputDigitalEnum.VoltronBayHeatingSignal10
                            , OutputDigitalEnum.VoltronBayFanSignal10
                            , ref temperatureChannelMode);
                        return;
                    case 11:
                        AddTemperatureConfigurations(
                            calibrationValues
                            , tsb
                            , InputAnalogEnum.VoltronBayToolIdentification11
                            , InputAnalogEnum.VoltronBayToolTemperatureValue11
                            , OutputDigitalEnum.VoltronBayHeatingSignal11
                            , OutputDigitalEnum.VoltronBayFanSignal11
                            , ref temperatureChannelMode);
                        return;
                    // Number 11 gives 12, so this case passes the Voltron members ending in 12.
                    case 12:
                        AddTemperatureConfigurations(
                            calibrationValues
                            , tsb
                            , InputAnalogEnum.VoltronBayToolIdentification12
                            , InputAnalogEnum.VoltronBayToolTemperatureValue12
                            , OutputDigitalEnum.VoltronBayHeatingSignal12
                            , OutputDigitalEnum.VoltronBayFanSignal12
                            , ref temperatureChannelMode);
                        return;
                    case 13:
                        AddTemperatureConfigurations(
                            calibrationValues
                            , tsb
                            , InputAnalogEnum.VoltronBayToolIdentification13
                            , InputAnalogEnum.VoltronBayToolTemperatureValue13
                            , OutputDigitalEnum.VoltronBayHeatingSignal13
                            , OutputDigitalEnum.VoltronBayFanSignal13
                            , ref temperatureChannelMode);
                        return;
                    // Number 13 gives 14, so this case passes suffix 14 on all four channels.
                    case 14:
                        AddTemperatureConfigurations(
                            calibrationValues
                            , tsb
                            , InputAnalogEnum.VoltronBayToolIdentification14
                            , InputAnalogEnum.VoltronBayToolTemperatureValue14
                            , OutputDigitalEnum.VoltronBayHeatingSignal14
                            , OutputDigitalEnum.VoltronBayFanSignal14
                            , ref temperatureChannelMode);
                        return;
                    case 15:
                        AddTemperatureConfigurations(
                            calibrationValues
                            , tsb
                            , InputAnalogEnum.VoltronBayToolIdentification15
                            , InputAnalogEnum.VoltronBayToolTemperatureValue15
                            , OutputDigitalEnum.VoltronBayHeatingSignal15
                            , OutputDigitalEnum.VoltronBayFanSignal15
                            , ref temperatureChannelMode);
                        return;
                    // Number 15 gives 16, so this is the sixteenth Voltron bay.
                    case 16:
                        AddTemperatureConfigurations(
                            calibrationValues
                            , tsb
                            , InputAnalogEnum.VoltronBayToolIdentification16
                            , InputAnalogEnum.VoltronBayToolTemperatureValue16
                            , OutputDigitalEnum.VoltronBayHeatingSignal16
                            , OutputDigitalEnum.VoltronBayFanSignal16
                            , ref temperatureChannelMode);
                        return;
                    case 17:
                        AddTemperatureConfigurations(
                            calibrationValues
                            , tsb
                            , InputAnalogEnum.VoltronBayToolIdentification17
                            , InputAnalogEnum.VoltronBayToolTemperatureValue17
                            , OutputDigitalEnum.VoltronBayHeatingSignal17
                            , OutputDigitalEnum.VoltronBayFanSignal17
                            , ref temperatureChannelMode);
                        return;
                    // Number 17 gives 18, so this case wires the members ending in 18.
                    case 18:
                        AddTemperatureConfigurations(
                            calibrationValues
                            , tsb
                            , InputAnalogEnum.VoltronBayToolIdentification18
                            , InputAnalogEnum.VoltronBayToolTemperatureValue18
                            , OutputDigitalEnum.VoltronBayHeatingSignal18
                            , OutputDigitalEnum.VoltronBayFanSignal18
                            , ref temperatureChannelMode);
                        return;
                    case 19:
                        AddTemperatureConfigurations(
                            calibrationValues
                            , tsb
                            , InputAnalogEnum.VoltronBayToolIdentification19
                            , InputAnalogEnum.VoltronBayToolTemperatureValue19
                            , OutputDigitalEnum.VoltronBayHeatingSignal19
                            , OutputDigitalEnum.VoltronBayFanSignal19
                            , ref temperatureChannelMode);
                        return;
                    // Number 19 gives 20, so this case passes suffix 20.
                    case 20:
                        AddTemperatureConfigurations(
                            calibrationValues
                            , tsb
                            , InputAnalogEnum.VoltronBayToolIdentification20
                            , InputAnalogEnum.VoltronBayToolTemperatureValue20
                            , OutputDigitalEnum.VoltronBayHeatingSignal20
                            , OutputDigitalEnum.VoltronBayFanSignal20
                            , ref temperatureChannelMode);
                        return;
                    case 21:
                        AddTemperatureConfigurations(
                            calibrationValues
                            , tsb
                            , InputAnalogEnum.VoltronBayToolIdentification21
                            , InputAnalogEnum.VoltronBayToolTemperatureValue21
                            , OutputDigitalEnum.VoltronBayHeatingSignal21
                            , OutputDigitalEnum.VoltronBayFanSignal21
                            , ref temperatureChannelMode);
                        return;
                    // Number 21 gives 22. Each argument keeps the same position as in every other
                    // case.
                    case 22:
                        AddTemperatureConfigurations(
                            calibrationValues
                            , tsb
                            , InputAnalogEnum.VoltronBayToolIdentification22
                            , InputAnalogEnum.VoltronBayToolTemperatureValue22
                            , OutputDigitalEnum.VoltronBayHeatingSignal22
                            , OutputDigitalEnum.VoltronBayFanSignal22
                            , ref temperatureChannelMode);
                        return;
                    case 23:
                        AddTemperatureConfigurations(
                            calibrationValues
                            , tsb
                            , InputAnalogEnum.VoltronBayToolIdentification23
                            , InputAnalogEnum.VoltronBayToolTemperatureValue23
                            , OutputDigitalEnum.VoltronBayHeatingSignal23
                            , OutputDigitalEnum.VoltronBayFanSignal23
                            , ref temperatureChannelMode);
                        return;
                    // Number 23 gives 24, the highest Voltron case. A Voltron bay with Number 24
                    // or more, or below 0, goes to default.
                    case 24:
                        AddTemperatureConfigurations(
                            calibrationValues
                            , tsb
                            , InputAnalogEnum.VoltronBayToolIdentification24
                            , InputAnalogEnum.VoltronBayToolTemperatureValue24
                            , OutputDigitalEnum.VoltronBayHeatingSignal24
                            , OutputDigitalEnum.VoltronBayFanSignal24
                            , ref temperatureChannelMode);
                        return;
                    // A Voltron bay whose Number falls outside 0 to 23 ends here. No channel set
                    // was passed on, so the caller's list is unchanged when the exception
                    // propagates.
                    default:
                        // The reported value is the raw zero-based tsb.Number, not the incremented
                        // switch value. A Voltron bay with Number 30 is therefore reported as 30,
                        // not 31.
                        throw new NotSupportedException(
                            $"Unrecognized universal bay number: {tsb.Number}");
                }
            }

        }
    }
}

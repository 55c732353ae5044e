/*
 * Picks out the set of analog inputs and digital outputs that belong to a storage bay or to the
 * robot tool. It then passes that set, with the caller's temperature channel mode list, to a
 * six-argument AddTemperatureConfigurations overload on CalibrationValues. The bay overload first
 * checks the bay's Type. For Universal and Voltron bays it then checks the bay's Number, so each
 * position gets its own tool identification input, temperature value input, cooling signal output
 * and fan signal output. The robot overload does no branching and always sends the same four robot
 * tool channels. Both methods pass the list by ref straight through, and the class keeps no state
 * of its own between calls.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using BioAssemblyBot.ComputerVision;
using BioAssemblyBot.Core.Calibration.Gpio;
using BioAssemblyBot.Core.Temperature;
using BioAssemblyBot.Core.Physical;

namespace BioAssemblyBot.Core.Calibration
{
    internal static partial class ExecuteableValidationCaseExtensions
    {
        #region Temperature
        #region UniversalBay
        /// <summary>
        /// Add temperature configurations for a storage bay
        /// </summary>
        public static void AddTemperatureConfigurations(this CalibrationValues calibration, TemperatureStorageBay universalbay, ref List<TemperatureChannelMode> temperaturechannelmode)
        {
            #region Cooling Bay

            // A null bay makes this null-conditional comparison false, and the two checks below as
            // well, so the method returns without passing anything on. A bay whose Type is not
            // Cooling, Universal or Voltron is also ignored without an error. The three checks are
            // separate ifs, not else-ifs, but a bay has one Type, so at most one block runs per
            // call.
            if (universalbay?.Type == StorageBayType.Cooling)
            {
                // A cooling bay has one unnumbered channel set, so its Number is never read. The
                // six-argument call resolves to a different overload, not back into this one,
                // because it takes four extra channel arguments.
                calibration.AddTemperatureConfigurations(universalbay, InputAnalogEnum.CoolingBayToolIdentification, InputAnalogEnum.CoolingBayToolTemperatureValue, OutputDigitalEnum.CoolingBaySignal, OutputDigitalEnum.CoolingBayFanSignal, ref temperaturechannelmode);
            }

            #endregion Cooling Bay

            #region Universal Bay

            // Inside this block universalbay cannot be null, because a null bay makes the
            // comparison false. That is why universalbay.Number can be read below with no further
            // check.
            if (universalbay?.Type == StorageBayType.Universal)
            {
                // Number is zero-based, while the channel enum members are numbered from 1, so one
                // is added before matching. For example, Number 0 selects the members ending in 1,
                // Number 5 selects those ending in 6, and Number 23 selects those ending in 24.
                // Any Number outside 0 to 23, negative ones included, falls through to the default
                // case and throws.
                switch (universalbay.Number + 1)
                {
                    // Each case passes the same bay object together with the four channels that
                    // carry the case's number: the identification and temperature value inputs
                    // from InputAnalogEnum, and the cooling and fan signals from
                    // OutputDigitalEnum.
                    case 1:
                        // The list goes on by ref once more. If the called overload assigns a new
                        // list to its parameter, the variable the original caller passed in ends
                        // up holding that new list, not only this method's parameter.
                        calibration.AddTemperatureConfigurations(universalbay, InputAnalogEnum.UniversalBayToolIdentification1, InputAnalogEnum.UniversalBayToolTemperatureValue1, OutputDigitalEnum.UniversalBayCoolingSignal1, OutputDigitalEnum.UniversalBayFanSignal1, ref temperaturechannelmode);
                        break;

                    // A bay with Number 1 lands here and gets the channel members ending in 2.
                    case 2:
                        calibration.AddTemperatureConfigurations(universalbay, InputAnalogEnum.UniversalBayToolIdentification2, InputAnalogEnum.UniversalBayToolTemperatureValue2, OutputDigitalEnum.UniversalBayCoolingSignal2, OutputDigitalEnum.UniversalBayFanSignal2, ref temperaturechannelmode);
                        break;

                    case 3:
                        calibration.AddTemperatureConfigurations(universalbay, InputAnalogEnum.UniversalBayToolIdentification3, InputAnalogEnum.UniversalBayToolTemperatureValue3, OutputDigitalEnum.UniversalBayCoolingSignal3, OutputDigitalEnum.UniversalBayFanSignal3, ref temperaturechannelmode);
                        break;

                    case 4:
                        calibration.AddTemperatureConfigurations(universalbay, InputAnalogEnum.UniversalBayToolIdentification4, InputAnalogEnum.UniversalBayToolTemperatureValue4, OutputDigitalEnum.UniversalBayCoolingSignal4, OutputDigitalEnum.UniversalBayFanSignal4, ref temperaturechannelmode);
                        break;

                    case 5:
                        calibration.AddTemperatureConfigurations(universalbay, InputAnalogEnum.UniversalBayToolIdentification5, InputAnalogEnum.UniversalBayToolTemperatureValue5, OutputDigitalEnum.UniversalBayCoolingSignal5, OutputDigitalEnum.UniversalBayFanSignal5, ref temperaturechannelmode);
                        break;

                    case 6:
                        calibration.AddTemperatureConfigurations(universalbay, InputAnalogEnum.UniversalBayToolIdentification6, InputAnalogEnum.UniversalBayToolTemperatureValue6, OutputDigitalEnum.UniversalBayCoolingSignal6, OutputDigitalEnum.UniversalBayFanSignal6, ref temperaturechannelmode);
                        break;

                    case 7:
                        calibration.AddTemperatureConfigurations(universalbay, InputAnalogEnum.UniversalBayToolIdentification7, InputAnalogEnum.UniversalBayToolTemperatureValue7, OutputDigitalEnum.UniversalBayCoolingSignal7, OutputDigitalEnum.UniversalBayFanSignal7, ref temperaturechannelmode);
                        break;

                    case 8:
                        calibration.AddTemperatureConfigurations(universalbay, InputAnalogEnum.UniversalBayToolIdentification8, InputAnalogEnum.UniversalBayToolTemperatureValue8, OutputDigitalEnum.UniversalBayCoolingSignal8, OutputDigitalEnum.UniversalBayFanSignal8, ref temperaturechannelmode);
                        break;

                    case 9:
                        calibration.AddTemperatureConfigurations(universalbay, InputAnalogEnum.UniversalBayToolIdentification9, InputAnalogEnum.UniversalBayToolTemperatureValue9, OutputDigitalEnum.UniversalBayCoolingSignal9, OutputDigitalEnum.UniversalBayFanSignal9, ref temperaturechannelmode);
                        break;

                    case 10:
                        calibration.AddTemperatureConfigurations(universalbay, InputAnalogEnum.UniversalBayToolIdentification10, InputAnalogEnum.UniversalBayToolTemperatureValue10, OutputDigitalEnum.UniversalBayCoolingSignal10, OutputDigitalEnum.UniversalBayFanSignal10, ref temperaturechannelmode);
                        break;

                    case 11:
                        calibration.AddTemperatureConfigurations(universalbay, InputAnalogEnum.UniversalBayToolIdentification11, InputAnalogEnum.UniversalBayToolTemperatureValue11, OutputDigitalEnum.UniversalBayCoolingSignal11, OutputDigitalEnum.UniversalBayFanSignal11, ref temperaturechannelmode);
                        break;

                    case 12:
                        calibration.AddTemperatureConfigurations(universalbay, InputAnalogEnum.UniversalBayToolIdentification12, InputAnalogEnum.UniversalBayToolTemperatureValue12, OutputDigitalEnum.UniversalBayCoolingSignal12, OutputDigitalEnum.UniversalBayFanSignal12, ref temperaturechannelmode);
                        break;

                    case 13:
                        calibration.AddTemperatureConfigurations(universalbay, InputAnalogEnum.UniversalBayToolIdentification13, InputAnalogEnum.UniversalBayToolTemperatureValue13, OutputDigitalEnum.UniversalBayCoolingSignal13, OutputDigitalEnum.UniversalBayFanSignal13, ref temperaturechannelmode);
                        break;

                    case 14:
                        calibration.AddTemperatureConfigurations(universalbay, InputAnalogEnum.UniversalBayToolIdentification14, InputAnalogEnum.UniversalBayToolTemperatureValue14, OutputDigitalEnum.UniversalBayCoolingSignal14, OutputDigitalEnum.UniversalBayFanSignal14, ref temperaturechannelmode);
                        break;

                    case 15:
                        calibration.AddTemperatureConfigurations(universalbay, InputAnalogEnum.UniversalBayToolIdentification15, InputAnalogEnum.UniversalBayToolTemperatureValue15, OutputDigitalEnum.UniversalBayCoolingSignal15, OutputDigitalEnum.UniversalBayFanSignal15, ref temperaturechannelmode);
                        break;

                    case 16:
                        calibration.AddTemperatureConfigurations(universalbay, InputAnalogEnum.UniversalBayToolIdentification16, InputAnalogEnum.UniversalBayToolTemperatureValue16, OutputDigitalEnum.UniversalBayCoolingSignal16, OutputDigitalEnum.UniversalBayFanSignal16, ref temperaturechannelmode);
                        break;

                    case 17:
                        calibration.AddTemperatureConfigurations(universalbay, InputAnalogEnum.UniversalBayToolIdentification17, InputAnalogEnum.UniversalBayToolTemperatureValue17, OutputDigitalEnum.UniversalBayCoolingSignal17, OutputDigitalEnum.UniversalBayFanSignal17, ref temperaturechannelmode);
                        break;

                    case 18:
                        calibration.AddTemperatureConfigurations(universalbay, InputAnalogEnum.UniversalBayToolIdentification18, InputAnalogEnum.UniversalBayToolTemperatureValue18, OutputDigitalEnum.UniversalBayCoolingSignal18, OutputDigitalEnum.UniversalBayFanSignal18, ref temperaturechannelmode);
                        break;

                    case 19:
                        calibration.AddTemperatureConfigurations(universalbay, InputAnalogEnum.UniversalBayToolIdentification19, InputAnalogEnum.UniversalBayToolTemperatureValue19, OutputDigitalEnum.UniversalBayCoolingSignal19, OutputDigitalEnum.UniversalBayFanSignal19, ref temperaturechannelmode);
                        break;

                    case 20:
                        calibration.AddTemperatureConfigurations(universalbay, InputAnalogEnum.UniversalBayToolIdentification20, InputAnalogEnum.UniversalBayToolTemperatureValue20, OutputDigitalEnum.UniversalBayCoolingSignal20, OutputDigitalEnum.UniversalBayFanSignal20, ref temperaturechannelmode);
                        break;

                    case 21:
                        calibration.AddTemperatureConfigurations(universalbay, InputAnalogEnum.UniversalBayToolIdentification21, InputAnalogEnum.UniversalBayToolTemperatureValue21, OutputDigitalEnum.UniversalBayCoolingSignal21, OutputDigitalEnum.UniversalBayFanSignal21, ref temperaturechannelmode);
                        break;

                    case 22:
                        calibration.AddTemperatureConfigurations(universalbay, InputAnalogEnum.UniversalBayToolIdentification22, InputAnalogEnum.UniversalBayToolTemperatureValue22, OutputDigitalEnum.UniversalBayCoolingSignal22, OutputDigitalEnum.UniversalBayFanSignal22, ref temperaturechannelmode);
                        break;

                    case 23:
                        calibration.AddTemperatureConfigurations(universalbay, InputAnalogEnum.UniversalBayToolIdentification23, InputAnalogEnum.UniversalBayToolTemperatureValue23, OutputDigitalEnum.UniversalBayCoolingSignal23, OutputDigitalEnum.UniversalBayFanSignal23, ref temperaturechannelmode);
                        break;

                    // Case 24 is the highest position listed, so Number 23 is the largest bay
                    // number that does not throw.
                    case 24:
                        calibration.AddTemperatureConfigurations(universalbay, InputAnalogEnum.UniversalBayToolIdentification24, InputAnalogEnum.UniversalBayToolTemperatureValue24, OutputDigitalEnum.UniversalBayCoolingSignal24, OutputDigitalEnum.UniversalBayFanSignal24, ref temperaturechannelmode);
                        break;

                    // Reached for any Number whose successor is not 1 to 24. The throw happens
                    // before the bay, the calibration values or the list are passed anywhere, so
                    // this method changes nothing for an unsupported bay.
                    default:
                        // The message holds the raw zero-based Number, not the case value that was
                        // tried. For example, a bay with Number 24, which tried case 25, is
                        // reported as #24.
                        throw new NotSupportedException(string.Format("FAULT_Universal_Bay_#{0}_NotSupported", universalbay.Number));
                }
            }

            #endregion Universal Bay

            #region Voltron Bay

            // Voltron bays use the same position scheme as universal bays but have their own
            // Voltron channel members. A universal bay and a Voltron bay with the same Number
            // therefore get different channels.
            if (universalbay?.Type == StorageBayType.Voltron)
            {
                // Same zero-based to one-based shift as the universal switch: Number 0 goes to
                // case 1, Number 23 goes to case 24, and Number 24 or any negative Number goes to
                // default.
                switch (universalbay.Number + 1)
                {
                    // This switch matches the universal one case for case. The two groups of 24
                    // cases are separate, so a new position has to be added to each group, with
                    // its own enum members, before a bay with that Number stops throwing.
                    case 1:
                        // Voltron bay Number 0 gets the Voltron channel members ending in 1.
                        calibration.AddTemperatureConfigurations(universalbay, InputAnalogEnum.VoltronBayToolIdentification1, InputAnalogEnum.VoltronBayToolTemperatureValue1, OutputDigitalEnum.VoltronBayCoolingSignal1, OutputDigitalEnum.VoltronBayFanSignal1, ref temperaturechannelmode);
                        break;

                    case 2:
                        calibration.AddTemperatureConfigurations(universalbay, InputAnalogEnum.VoltronBayToolIdentification2, InputAnalogEnum.VoltronBayToolTemperatureValue2, OutputDigitalEnum.VoltronBayCoolingSignal2, OutputDigitalEnum.VoltronBayFanSignal2, ref temperaturechannelmode);
                        break;

                    case 3:
                        calibration.AddTemperatureConfigurations(universalbay, InputAnalogEnum.VoltronBayToolIdentification3, InputAnalogEnum.VoltronBayToolTemperatureValue3, OutputDigitalEnum.VoltronBayCoolingSignal3, OutputDigitalEnum.VoltronBayFanSignal3, ref temperaturechannelmode);
                        break;

                    case 4:
                        calibration.AddTemperatureConfigurations(universalbay, InputAnalogEnum.VoltronBayToolIdentification4, InputAnalogEnum.VoltronBayToolTemperatureValue4, OutputDigitalEnum.VoltronBayCoolingSignal4, OutputDigitalEnum.VoltronBayFanSignal4, ref temperaturechannelmode);
                        break;

                    case 5:
                        calibration.AddTemperatureConfigurations(universalbay, InputAnalogEnum.VoltronBayToolIdentification5, InputAnalogEnum.VoltronBayToolTemperatureValue5, OutputDigitalEnum.VoltronBayCoolingSignal5, OutputDigitalEnum.VoltronBayFanSignal5, ref temperaturechannelmode);
                        break;

                    case 6:
                        calibration.AddTemperatureConfigurations(universalbay, InputAnalogEnum.VoltronBayToolIdentification6, InputAnalogEnum.VoltronBayToolTemperatureValue6, OutputDigitalEnum.VoltronBayCoolingSignal6, OutputDigitalEnum.VoltronBayFanSignal6, ref temperaturechannelmode);
                        break;

                    case 7:
                        calibration.AddTemperatureConfigurations(universalbay, InputAnalogEnum.VoltronBayToolIdentification7, InputAnalogEnum.VoltronBayToolTemperatureValue7, OutputDigitalEnum.VoltronBayCoolingSignal7, OutputDigitalEnum.VoltronBayFanSignal7, ref temperaturechannelmode);
                        break;

                    case 8:
                        calibration.AddTemperatureConfigurations(universalbay, InputAnalogEnum.VoltronBayToolIdentification8, InputAnalogEnum.VoltronBayToolTemperatureValue8, OutputDigitalEnum.VoltronBayCoolingSignal8, OutputDigitalEnum.VoltronBayFanSignal8, ref temperaturechannelmode);
                        break;

                    case 9:
                        calibration.AddTemperatureConfigurations(universalbay, InputAnalogEnum.VoltronBayToolIdentification9, InputAnalogEnum.VoltronBayToolTemperatureValue9, OutputDigitalEnum.VoltronBayCoolingSignal9, OutputDigitalEnum.VoltronBayFanSignal9, ref temperaturechannelmode);
                        break;

                    case 10:
                        calibration.AddTemperatureConfigurations(universalbay, InputAnalogEnum.VoltronBayToolIdentification10, InputAnalogEnum.VoltronBayToolTemperatureValue10, OutputDigitalEnum.VoltronBayCoolingSignal10, OutputDigitalEnum.VoltronBayFanSignal10, ref temperaturechannelmode);
                        break;

                    case 11:
                        calibration.AddTemperatureConfigurations(universalbay, InputAnalogEnum.VoltronBayToolIdentification11, InputAnalogEnum.VoltronBayToolTemperatureValue11, OutputDigitalEnum.VoltronBayCoolingSignal11, OutputDigitalEnum.VoltronBayFanSignal11, ref temperaturechannelmode);
                        break;

                    case 12:
                        calibration.AddTemperatureConfigurations(universalbay, InputAnalogEnum.VoltronBayToolIdentification12, InputAnalogEnum.VoltronBayToolTemperatureValue12, OutputDigitalEnum.VoltronBayCoolingSignal12, OutputDigitalEnum.VoltronBayFanSignal12, ref temperaturechannelmode);
                        break;

                    case 13:
                        calibration.AddTemperatureConfigurations(universalbay, InputAnalogEnum.VoltronBayToolIdentification13, InputAnalogEnum.VoltronBayToolTemperatureValue13, OutputDigitalEnum.VoltronBayCoolingSignal13, OutputDigitalEnum.VoltronBayFanSignal13, ref temperaturechannelmode);
                        break;

                    case 14:
                        calibration.AddTemperatureConfigurations(universalbay, InputAnalogEnum.VoltronBayToolIdentification14, InputAnalogEnum.VoltronBayToolTemperatureValue14, OutputDigitalEnum.VoltronBayCoolingSignal14, OutputDigitalEnum.VoltronBayFanSignal14, ref temperaturechannelmode);
                        break;

                    case 15:
                        calibration.AddTemperatureConfigurations(universalbay, InputAnalogEnum.VoltronBayToolIdentification15, InputAnalogEnum.VoltronBayToolTemperatureValue15, OutputDigitalEnum.VoltronBayCoolingSignal15, OutputDigitalEnum.VoltronBayFanSignal15, ref temperaturechannelmode);
                        break;

                    case 16:
                        calibration.AddTemperatureConfigurations(universalbay, InputAnalogEnum.VoltronBayToolIdentification16, InputAnalogEnum.VoltronBayToolTemperatureValue16, OutputDigitalEnum.VoltronBayCoolingSignal16, OutputDigitalEnum.VoltronBayFanSignal16, ref temperaturechannelmode);
                        break;

                    case 17:
                        calibration.AddTemperatureConfigurations(universalbay, InputAnalogEnum.VoltronBayToolIdentification17, InputAnalogEnum.VoltronBayToolTemperatureValue17, OutputDigitalEnum.VoltronBayCoolingSignal17, OutputDigitalEnum.VoltronBayFanSignal17, ref temperaturechannelmode);
                        break;

                    case 18:
                        calibration.AddTemperatureConfigurations(universalbay, InputAnalogEnum.VoltronBayToolIdentification18, InputAnalogEnum.VoltronBayToolTemperatureValue18, OutputDigitalEnum.VoltronBayCoolingSignal18, OutputDigitalEnum.VoltronBayFanSignal18, ref temperaturechannelmode);
                        break;

                    case 19:
                        calibration.AddTemperatureConfigurations(universalbay, InputAnalogEnum.VoltronBayToolIdentification19, InputAnalogEnum.VoltronBayToolTemperatureValue19, OutputDigitalEnum.VoltronBayCoolingSignal19, OutputDigitalEnum.VoltronBayFanSignal19, ref temperaturechannelmode);
                        break;

                    case 20:
                        calibration.AddTemperatureConfigurations(universalbay, InputAnalogEnum.VoltronBayToolIdentification20, InputAnalogEnum.VoltronBayToolTemperatureValue20, OutputDigitalEnum.VoltronBayCoolingSignal20, OutputDigitalEnum.VoltronBayFanSignal20, ref temperaturechannelmode);
                        break;

                    case 21:
                        calibration.AddTemperatureConfigurations(universalbay, InputAnalogEnum.VoltronBayToolIdentification21, InputAnalogEnum.VoltronBayToolTemperatureValue21, OutputDigitalEnum.VoltronBayCoolingSignal21, OutputDigitalEnum.VoltronBayFanSignal21, ref temperaturechannelmode);
                        break;

                    case 22:
                        calibration.AddTemperatureConfigurations(universalbay, InputAnalogEnum.VoltronBayToolIdentification22, InputAnalogEnum.VoltronBayToolTemperatureValue22, OutputDigitalEnum.VoltronBayCoolingSignal22, OutputDigitalEnum.VoltronBayFanSignal22, ref temperaturechannelmode);
                        break;

                    case 23:
                        calibration.AddTemperatureConfigurations(universalbay, InputAnalogEnum.VoltronBayToolIdentification23, InputAnalogEnum.VoltronBayToolTemperatureValue23, OutputDigitalEnum.VoltronBayCoolingSignal23, OutputDigitalEnum.VoltronBayFanSignal23, ref temperaturechannelmode);
                        break;

                    // Last supported Voltron position, reached with Number 23.
                    case 24:
                        calibration.AddTemperatureConfigurations(universalbay, InputAnalogEnum.VoltronBayToolIdentification24, InputAnalogEnum.VoltronBayToolTemperatureValue24, OutputDigitalEnum.VoltronBayCoolingSignal24, OutputDigitalEnum.VoltronBayFanSignal24, ref temperaturechannelmode);
                        break;

                    // Any Voltron bay Number outside 0 to 23 ends here, just as in the universal
                    // switch.
                    default:
                        // This fault text differs from the universal one only in its prefix, which
                        // names the Voltron family. As there, the number printed is the bay's
                        // zero-based Number.
                        throw new NotSupportedException(string.Format("FAULT_Voltron_Bay_#{0}_NotSupported", universalbay.Number));
                }
            }

            #endregion Voltron Bay
        }
        #endregion UniversalBay

        #region Robot
        /// <summary>
        /// Add temperature configurations for the robot tool
        /// </summary>
        public static void AddTemperatureConfigurations(this CalibrationValues calibration, Physical.PhysicalObject physicalobject, ref List<TemperatureChannelMode> temperaturechannelmodes)
        {

            // The robot tool uses one fixed set of channels: its identification and temperature
            // value inputs, plus a combined heating/cooling output and a fan output. No null check
            // is made on physicalobject or the list here. Both go to the six-argument overload
            // unchanged, so how null is handled is left entirely to that overload.
            calibration.AddTemperatureConfigurations(physicalobject, InputAnalogEnum.RobotToolIdentification, InputAnalogEnum.RobotToolTemperatureValue, OutputDigitalEnum.RobotToolHeatingCoolingSignal, OutputDigitalEnum.RobotToolFanSignal, ref temperaturechannelmodes);
        }
        #endregion Robot
        #endregion Temperature
    }
}

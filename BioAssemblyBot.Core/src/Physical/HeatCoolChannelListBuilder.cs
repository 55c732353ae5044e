/*
 * Routes every fitted tool type's channel-mode request to one shared step that adds the robot's
 * temperature channel modes to the caller's list, changing that list in place through ref.
 * AddRobotToolChannelModes first looks for a mode whose controlling object is this same robot
 * instance and returns early if one exists. Calling several entry points for a machine with
 * several tool types therefore leaves a single set of robot modes in the list.
 */
using System.Collections.Generic;
using System.Linq;
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.Temperature;

namespace BioAssemblyBot.Core.Physical
{
    /// <summary>
    /// Channel modes of the robot-held temperature tools. Every fitted tool type uses the same robot
    /// tool lines (TemperatureCommon.SeqModes), so each entry point adds the robot's modes once.
    /// </summary>
    internal static class HeatCoolChannelListBuilder
    {
        /// <summary>
        /// None of the eight entry points uses its tool type; each forwards the same three
        /// arguments, so which one is called does not change the result.
        /// </summary>
        public static void GetHeatCoolChamb365List(CalibrationValues calibrationValues, Robot robot, ref List<TemperatureChannelMode> channelModes) => AddRobotToolChannelModes(calibrationValues, robot, ref channelModes);

        public static void GetHeatCoolChamb405List(CalibrationValues calibrationValues, Robot robot, ref List<TemperatureChannelMode> channelModes) => AddRobotToolChannelModes(calibrationValues, robot, ref channelModes);

        public static void GetHeatCoolAmbientChamb278List(CalibrationValues calibrationValues, Robot robot, ref List<TemperatureChannelMode> channelModes) => AddRobotToolChannelModes(calibrationValues, robot, ref channelModes);

        public static void GetHeatCoolAmbientChamb365List(CalibrationValues calibrationValues, Robot robot, ref List<TemperatureChannelMode> channelModes) => AddRobotToolChannelModes(calibrationValues, robot, ref channelModes);

        public static void GetHeatCoolAmbientChamb385List(CalibrationValues calibrationValues, Robot robot, ref List<TemperatureChannelMode> channelModes) => AddRobotToolChannelModes(calibrationValues, robot, ref channelModes);

        public static void GetHeatCoolAmbientChamb400List(CalibrationValues calibrationValues, Robot robot, ref List<TemperatureChannelMode> channelModes) => AddRobotToolChannelModes(calibrationValues, robot, ref channelModes);

        public static void GetHeatCoolAmbientViproHead500List(CalibrationValues calibrationValues, Robot robot, ref List<TemperatureChannelMode> channelModes) => AddRobotToolChannelModes(calibrationValues, robot, ref channelModes);

        public static void GetHeatCoolAmbientRingLight365List(CalibrationValues calibrationValues, Robot robot, ref List<TemperatureChannelMode> channelModes) => AddRobotToolChannelModes(calibrationValues, robot, ref channelModes);

        private static void AddRobotToolChannelModes(CalibrationValues calibrationValues, Robot robot, ref List<TemperatureChannelMode> channelModes)
        {
            // Matches by reference, so a different Robot object for the same robot does not count;
            // an empty list has no match and gets the modes.
            if (channelModes.Any(mode => ReferenceEquals(mode.ControllingPhysicalObject, robot)))
            {
                return;
            }

            // The early return above only takes effect if the modes SeqModes adds have this robot
            // as their ControllingPhysicalObject.
            TemperatureCommon.SeqModes(calibrationValues, robot, ref channelModes);
        }
    }
}

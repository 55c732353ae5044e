/*
 * Builds the robot tool's temperature channel configuration by handing its fixed identification
 * and temperature inputs and its heating/cooling and fan outputs to a shared helper.
 */
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.Calibration.Gpio;
using System.Collections.Generic;

namespace BioAssemblyBot.Core.Temperature {
	internal static partial class Protocols {

		public static void RobotToolCalibrate(CalibrationValues calibrationValues, Physical.PhysicalObject device, ref List<TemperatureChannelMode> l) {
			// Passing the list by ref lets the helper add to the caller's list or replace it.
			ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(calibrationValues, device, InputAnalogEnum.RobotToolIdentification, InputAnalogEnum.RobotToolTemperatureValue, OutputDigitalEnum.RobotToolHeatingCoolingSignal, OutputDigitalEnum.RobotToolFanSignal, ref l);
		}
	}
}

/*
 * Robot type with no motion limits, joint count or torque tables of its own: it derives from Robot
 * directly rather than from the jointed-arm classes. It forwards all wiring to the base and marks
 * itself as a polar spinner and turret.
 */
using CALBETOR.Core.Geometry;
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.Calibration.Gpio;
using BioAssemblyBot.Core.Gpio;
using BioAssemblyBot.Core.Microcontroller;
using BioAssemblyBot.Core.Provider;
using log4net;
using System.Runtime.Serialization;
using System.Timers;
using System.Xml.Serialization;

namespace BioAssemblyBot.Core.Physical.Robots
{
	[DataContract]
	public sealed class CalbetorQuaviDexBasic : Robot
	{
		/// <summary>
		/// The base always gets false for the heating/cooling PLC flag and null for mounting base
		/// and flip, because this constructor takes none of them; RobotFactory passes its own flag
		/// only to the other types.
		/// </summary>
		public CalbetorQuaviDexBasic(IPhysicalProvider physical, IRobotProvider robotProvider, RobotType robotType, RobotControllerType controllerType, IMicrocontroller microcontroller, IGpioManager io, InputAnalogEnum? toolInputIdentificationEnum, OutputDigitalEnum? toolOutputPowerChannel1, OutputDigitalEnum? toolOutputPowerChannel2, OutputDigitalEnum? toolOutputPowerChannel3, OutputDigitalEnum? toolOutputPowerChannel4, OutputDigitalEnum? toolOutputPowerChannel5, CalibrationValues calibrationValues)
			: base(physical, robotProvider, robotType, controllerType, microcontroller, io, toolInputIdentificationEnum, toolOutputPowerChannel1, toolOutputPowerChannel2, toolOutputPowerChannel3, toolOutputPowerChannel4, toolOutputPowerChannel5, false, null, null, calibrationValues)
		{
			EnvironmentManipulationType = RobotEnvironmentManipulationType.PolarSpinnerAndTurret;
		}
	}
}

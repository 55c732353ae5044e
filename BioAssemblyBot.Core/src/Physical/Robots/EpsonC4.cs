/*
 * Defines the Epson arm models and the factory that builds a robot from a RobotType.
 * JointedArmRobot turns the EnvironmentManipulationType into a joint count and requires torque and
 * brake lists. EpsonJointedArmRobot adds a wrist orientation chosen by the provider's model
 * series, and C4, LS3 and the T-series supply fixed motion limits, brake joints and per-joint
 * torque lists. EpsonTSeries also pushes torque limits to the robot provider in Initialize and,
 * during reset, lowers the arm to the height of the first safety point. Settings that switch on
 * PhysicalProvider.ModelSeries throw for any series a class does not list, and RobotFlip and
 * RobotFlipArm carry XML-serialized speed, acceleration and position values.
 */
using CALBETOR.Core.Geometry;
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.Calibration.Gpio;
using BioAssemblyBot.Core.Gpio;
using BioAssemblyBot.Core.Microcontroller;
using BioAssemblyBot.Core.Provider;
using log4net;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace BioAssemblyBot.Core.Physical.Robots
{
	[DataContract]
	public sealed class EpsonC4 : EpsonJointedArmRobot
	{
		/// <summary>
		/// Fixed C4 figures that the overrides below return unchanged; they do not depend on model
		/// series or power mode.
		/// </summary>
		private const double Repeatability = 0.002;

		private const double MaxSpeed = 2000.0;

		private const double MaxAcceleration = 25000.0;

		private const double MaxRotationalSpeed = 1000.0;

		private const double MaxRotationalAcceleration = 5000.0;

		private const double SafetyRepeatability = 0.05;

		/// <summary>
		/// Low-power torque limits for joints 1 to 6, in that order; MaximumTorque(false) returns
		/// them as a six-entry list.
		/// </summary>
		private const int MaximumTorqueLowPowerJ1 = 28;

		private const int MaximumTorqueLowPowerJ2 = 33;

		private const int MaximumTorqueLowPowerJ3 = 33;

		private const int MaximumTorqueLowPowerJ4 = 40;

		private const int MaximumTorqueLowPowerJ5 = 40;

		private const int MaximumTorqueLowPowerJ6 = 33;

		/// <summary>
		/// A single high-power limit used for every joint, so MaximumTorque(true) yields 100 for
		/// each of the NumberOfJoints entries.
		/// </summary>
		private const int MaximumTorqueHighPowerJAll = 100;

		[DataMember]
		public override double SafetyRepeatabilityRange => SafetyRepeatability;

		public override double RepeatabilityPrecision => Repeatability;

		/// <summary>
		/// A literal equal to Repeatability, unlike LS3 and the T-series, which use a separate and
		/// larger curve value.
		/// </summary>
		public override double CurveRepeatabilityPrecision => 0.002;

		public override double MaximumSpeed => MaxSpeed;

		public override double MaximumAcceleration => MaxAcceleration;

		public override double MaximumRotationalSpeed => MaxRotationalSpeed;

		public override double MaximumRotationalAcceleration => MaxRotationalAcceleration;

		/// <summary>
		/// A fresh list is built on each read, so a caller that edits it changes nothing for later
		/// reads. All six joints are listed.
		/// </summary>
		[DataMember]
		public override List<int> AutomatedBrakes => new List<int>
		{
			1,
			2,
			3,
			4,
			5,
			6
		};

		/// <summary>
		/// Constructor with no provider, microcontroller, I/O or calibration. It fixes the type to
		/// C4 and the controller to RC700Background, sets the heating/cooling PLC flag to true, and
		/// passes a null physical provider to the base.
		/// </summary>
		public EpsonC4()
			: base(null, null, RobotType.C4, RobotControllerType.RC700Background, null, null, null, null, null, null, null, null, heatingCoolingToolPlcUpdateApplied: true, null, null, null)
		{
			EnvironmentManipulationType = RobotEnvironmentManipulationType.SixAxisArm;
		}

		/// <summary>
		/// Path used by the factory for C4. Mounting base and flip go to the base as null, and the
		/// arm is marked six-axis, so NumberOfJoints reads 6.
		/// </summary>
		public EpsonC4(IPhysicalProvider physical, IRobotProvider? robotProvider, RobotType robotType, RobotControllerType controllerType, IMicrocontroller microcontroller, IGpioManager io, InputAnalogEnum? toolInputIdentificationEnum, OutputDigitalEnum? toolOutputPowerChannel1, OutputDigitalEnum? toolOutputPowerChannel2, OutputDigitalEnum? toolOutputPowerChannel3, OutputDigitalEnum? toolOutputPowerChannel4, OutputDigitalEnum? toolOutputPowerChannel5, bool heatingCoolingToolPlcUpdateApplied, CalibrationValues calibrationValues)
			: base(physical, robotProvider, robotType, controllerType, microcontroller, io, toolInputIdentificationEnum, toolOutputPowerChannel1, toolOutputPowerChannel2, toolOutputPowerChannel3, toolOutputPowerChannel4, toolOutputPowerChannel5, heatingCoolingToolPlcUpdateApplied, null, null, calibrationValues)
		{
			EnvironmentManipulationType = RobotEnvironmentManipulationType.SixAxisArm;
		}

		/// <summary>
		/// Accepts only Series400 and Series500: 400 allows continuous path and 500 does not. The
		/// T-series version accepts only the 200-family and QuaviDex layouts, so no series is valid
		/// for both.
		/// </summary>
		public override bool GetDefaultAllowedContinuousPathSetting()
		{
			return base.PhysicalProvider.ModelSeries switch
			{
				ModelSeries.Series400 => true,
				ModelSeries.Series500 => false,
				_ => throw new NotSupportedException($"{base.PhysicalProvider.ModelSeries} is not supported."),
			};
		}

		/// <summary>
		/// Uses the same series split as the continuous-path setting: movement outside the cage is
		/// allowed on Series400 and refused on Series500, and any other series throws
		/// NotSupportedException.
		/// </summary>
		public override bool GetAllowedMovementOutsideCageSetting()
		{
			return base.PhysicalProvider.ModelSeries switch
			{
				ModelSeries.Series400 => true,
				ModelSeries.Series500 => false,
				_ => throw new NotSupportedException($"{base.PhysicalProvider.ModelSeries} is not supported."),
			};
		}

		/// <summary>
		/// The list is sized by NumberOfJoints, which is 6 for this six-axis arm. High power
		/// repeats the single limit of 100 per joint; low power appends the six per-joint
		/// constants, giving [28, 33, 33, 40, 40, 33].
		/// </summary>
		public override List<int> MaximumTorque(bool powerHigh)
		{
			List<int> list = new List<int>(NumberOfJoints);
			if (powerHigh)
			{
				for (int i = 0; i < NumberOfJoints; i++)
				{
					list.Add(MaximumTorqueHighPowerJAll);
				}
			}
			else
			{
				// This branch adds exactly six entries without consulting NumberOfJoints; the
				// count matches because both constructors set SixAxisArm.
				list.Add(MaximumTorqueLowPowerJ1);
				list.Add(MaximumTorqueLowPowerJ2);
				list.Add(MaximumTorqueLowPowerJ3);
				list.Add(MaximumTorqueLowPowerJ4);
				list.Add(MaximumTorqueLowPowerJ5);
				list.Add(MaximumTorqueLowPowerJ6);
			}
			return list;
		}
	}
	/// <summary>
	/// Common base for the Epson arms. It adds only the wrist orientation chosen by model series
	/// and forwards every constructor argument, including mounting base and flip, to
	/// JointedArmRobot.
	/// </summary>
	[DataContract]
	public abstract class EpsonJointedArmRobot : JointedArmRobot
	{
		private readonly ILog _log = LogManager.GetLogger(typeof(EpsonT6));

		/// <summary>
		/// Recomputed on each read from the provider's model series. Every listed series flips
		/// except Series500, and any other series throws NotImplementedException rather than the
		/// NotSupportedException that the setting methods throw.
		/// </summary>
		public RobotWristOrientationType WristOrientationType => base.PhysicalProvider.ModelSeries switch
		{
			ModelSeries.Series200 => RobotWristOrientationType.Flip, 
			ModelSeries.Series200ClickWell => RobotWristOrientationType.Flip, 
			ModelSeries.SeriesQuaviDexLinkLayoutA => RobotWristOrientationType.Flip, 
			ModelSeries.SeriesQuaviDexLinkLayoutB => RobotWristOrientationType.Flip, 
			ModelSeries.Series400 => RobotWristOrientationType.Flip, 
			ModelSeries.Series500 => RobotWristOrientationType.NoFlip, 
			_ => throw new NotImplementedException($"{base.PhysicalProvider.ModelSeries} is not supported."), 
		};

		protected EpsonJointedArmRobot(IPhysicalProvider physical, IRobotProvider robotProvider, RobotType robotType, RobotControllerType controllerType, IMicrocontroller microcontroller, IGpioManager io, InputAnalogEnum? toolInputIdentificationEnum, OutputDigitalEnum? toolOutputPowerChannel1, OutputDigitalEnum? toolOutputPowerChannel2, OutputDigitalEnum? toolOutputPowerChannel3, OutputDigitalEnum? toolOutputPowerChannel4, OutputDigitalEnum? toolOutputPowerChannel5, bool heatingCoolingToolPlcUpdateApplied, RobotMountingBase? robotMountingBase, RobotFlip? robotFlip, CalibrationValues calibrationValues)
			: base(physical, robotProvider, robotType, controllerType, microcontroller, io, toolInputIdentificationEnum, toolOutputPowerChannel1, toolOutputPowerChannel2, toolOutputPowerChannel3, toolOutputPowerChannel4, toolOutputPowerChannel5, heatingCoolingToolPlcUpdateApplied, robotMountingBase, robotFlip, calibrationValues)
		{
		}
	}
	[DataContract]
	public sealed class EpsonLs3 : EpsonJointedArmRobot
	{
		/// <summary>
		/// LS3 shares C4's speed, acceleration, repeatability and safety figures but has its own
		/// curve repeatability of 0.05.
		/// </summary>
		private const double Repeatability = 0.002;

		private const double CurveRepeatability = 0.05;

		private const double MaxSpeed = 2000.0;

		private const double MaxAcceleration = 25000.0;

		private const double MaxRotationalSpeed = 1000.0;

		private const double MaxRotationalAcceleration = 5000.0;

		private const double SafetyRepeatability = 0.05;

		/// <summary>
		/// The high- and low-power limits are both 100, so MaximumTorque returns the same list for
		/// either argument.
		/// </summary>
		private const int MaximumTorqueHighPowerJAll = 100;

		private const int MaximumTorqueLowPowerJAll = 100;

		[DataMember]
		public override double SafetyRepeatabilityRange => SafetyRepeatability;

		public override double RepeatabilityPrecision => Repeatability;

		public override double CurveRepeatabilityPrecision => CurveRepeatability;

		public override double MaximumSpeed => MaxSpeed;

		public override double MaximumAcceleration => MaxAcceleration;

		public override double MaximumRotationalSpeed => MaxRotationalSpeed;

		public override double MaximumRotationalAcceleration => MaxRotationalAcceleration;

		/// <summary>
		/// A new list on each read, naming joints 1, 2 and 4, with joint 3 left out; the T-series
		/// uses the same set.
		/// </summary>
		public override List<int> AutomatedBrakes => new List<int>
		{
			1,
			2,
			4
		};

		/// <summary>
		/// Marks the arm as four-axis, so NumberOfJoints is 4 and MaximumTorque returns four
		/// entries of 100. LS3 does not override the model-series settings, so the continuous-path
		/// and cage settings come from further up the hierarchy.
		/// </summary>
		public EpsonLs3(IPhysicalProvider physical, IRobotProvider robotProvider, RobotType robotType, RobotControllerType controllerType, IMicrocontroller microcontroller, IGpioManager io, InputAnalogEnum? toolInputIdentificationEnum, OutputDigitalEnum? toolOutputPowerChannel1, OutputDigitalEnum? toolOutputPowerChannel2, OutputDigitalEnum? toolOutputPowerChannel3, OutputDigitalEnum? toolOutputPowerChannel4, OutputDigitalEnum? toolOutputPowerChannel5, bool heatingCoolingToolPlcUpdateApplied, CalibrationValues? calibrationValues)
			: base(physical, robotProvider, robotType, controllerType, microcontroller, io, toolInputIdentificationEnum, toolOutputPowerChannel1, toolOutputPowerChannel2, toolOutputPowerChannel3, toolOutputPowerChannel4, toolOutputPowerChannel5, heatingCoolingToolPlcUpdateApplied, null, null, calibrationValues)
		{
			EnvironmentManipulationType = RobotEnvironmentManipulationType.FourAxisArm;
		}

		public override List<int> MaximumTorque(bool powerHigh)
		{
			List<int> list = new List<int>(NumberOfJoints);
			for (int i = 0; i < NumberOfJoints; i++)
			{
				list.Add(powerHigh ? MaximumTorqueHighPowerJAll : MaximumTorqueLowPowerJAll);
			}
			return list;
		}
	}
	/// <summary>
	/// T3 differs from T6 in repeatability, speed and rotational speed; both set curve and safety
	/// repeatability to 0.1.
	/// </summary>
	[DataContract]
	public sealed class EpsonT3 : EpsonTSeries
	{
		private const double Repeatability = 0.002;

		private const double CurveRepeatability = 0.1;

		private const double MaxSpeed = 3700.0;

		private const double MaxAcceleration = 25000.0;

		private const double MaxRotationalSpeed = 2600.0;

		private const double MaxRotationalAcceleration = 5000.0;

		private const double SafetyRepeatability = 0.1;

		private readonly ILog _log = LogManager.GetLogger(typeof(EpsonT3));

		[DataMember]
		public override double SafetyRepeatabilityRange => SafetyRepeatability;

		public override double RepeatabilityPrecision => Repeatability;

		public override double CurveRepeatabilityPrecision => CurveRepeatability;

		public override double MaximumSpeed => MaxSpeed;

		public override double MaximumAcceleration => MaxAcceleration;

		public override double MaximumRotationalSpeed => MaxRotationalSpeed;

		public override double MaximumRotationalAcceleration => MaxRotationalAcceleration;

		public EpsonT3(IPhysicalProvider physical, IRobotProvider robotProvider, RobotType robotType, RobotControllerType controllerType, IMicrocontroller microcontroller, IGpioManager io, InputAnalogEnum? toolInputIdentificationEnum, OutputDigitalEnum? toolOutputPowerChannel1, OutputDigitalEnum? toolOutputPowerChannel2, OutputDigitalEnum? toolOutputPowerChannel3, OutputDigitalEnum? toolOutputPowerChannel4, OutputDigitalEnum? toolOutputPowerChannel5, bool heatingCoolingToolPlcUpdateApplied, RobotMountingBase robotMountingBase, RobotFlip? robotFlip, CalibrationValues? calibrationValues)
			: base(physical, robotProvider, robotType, controllerType, microcontroller, io, toolInputIdentificationEnum, toolOutputPowerChannel1, toolOutputPowerChannel2, toolOutputPowerChannel3, toolOutputPowerChannel4, toolOutputPowerChannel5, heatingCoolingToolPlcUpdateApplied, robotMountingBase, robotFlip, calibrationValues)
		{
		}

		/// <summary>
		/// T3 and T6 both allow low-power mode unconditionally.
		/// </summary>
		public override bool GetAllowedPowerLowSetting()
		{
			return true;
		}

		/// <summary>
		/// Among the classes here, only T3 overrides this; T6 keeps the inherited value.
		/// </summary>
		public override int GetRequiredResetTime()
		{
			return 10000;
		}
	}
	/// <summary>
	/// T6 differs from T3 only in its limits and in not overriding GetRequiredResetTime.
	/// </summary>
	[DataContract]
	public sealed class EpsonT6 : EpsonTSeries
	{
		private const double Repeatability = 0.004;

		private const double CurveRepeatability = 0.1;

		private const double MaxSpeed = 4180.0;

		private const double MaxAcceleration = 25000.0;

		private const double MaxRotationalSpeed = 1800.0;

		private const double MaxRotationalAcceleration = 5000.0;

		private const double SafetyRepeatability = 0.1;

		[DataMember]
		public override double SafetyRepeatabilityRange => SafetyRepeatability;

		public override double RepeatabilityPrecision => Repeatability;

		public override double CurveRepeatabilityPrecision => CurveRepeatability;

		public override double MaximumSpeed => MaxSpeed;

		public override double MaximumAcceleration => MaxAcceleration;

		public override double MaximumRotationalSpeed => MaxRotationalSpeed;

		public override double MaximumRotationalAcceleration => MaxRotationalAcceleration;

		public EpsonT6(IPhysicalProvider physical, IRobotProvider robotProvider, RobotType robotType, RobotControllerType controllerType, IMicrocontroller microcontroller, IGpioManager io, InputAnalogEnum? toolInputIdentificationEnum, OutputDigitalEnum? toolOutputPowerChannel1, OutputDigitalEnum? toolOutputPowerChannel2, OutputDigitalEnum? toolOutputPowerChannel3, OutputDigitalEnum? toolOutputPowerChannel4, OutputDigitalEnum? toolOutputPowerChannel5, bool heatingCoolingToolPlcUpdateApplied, RobotMountingBase robotMountingBase, RobotFlip? robotFlip, CalibrationValues? calibrationValues)
			: base(physical, robotProvider, robotType, controllerType, microcontroller, io, toolInputIdentificationEnum, toolOutputPowerChannel1, toolOutputPowerChannel2, toolOutputPowerChannel3, toolOutputPowerChannel4, toolOutputPowerChannel5, heatingCoolingToolPlcUpdateApplied, robotMountingBase, robotFlip, calibrationValues)
		{
		}

		public override bool GetAllowedPowerLowSetting()
		{
			return true;
		}
	}
	/// <summary>
	/// Shared four-axis base for T3 and T6. It fixes brakes, torque limits and series settings for
	/// the 200-family and QuaviDex layouts, and adds controller setup and reset recovery through
	/// _robotProvider.
	/// </summary>
	[DataContract]
	public abstract class EpsonTSeries : EpsonJointedArmRobot
	{
		/// <summary>
		/// Both power levels use 100; Initialize sends these values and MaximumTorque reports them.
		/// </summary>
		private const int MaximumTorqueHighPowerJAll = 100;

		private const int MaximumTorqueLowPowerJAll = 100;

		private readonly ILog _log = LogManager.GetLogger(typeof(EpsonTSeries));

		/// <summary>
		/// A new list on each read, with joints 1, 2 and 4 listed, matching LS3.
		/// </summary>
		public override List<int> AutomatedBrakes => new List<int>
		{
			1,
			2,
			4
		};

		protected EpsonTSeries(IPhysicalProvider physical, IRobotProvider robotProvider, RobotType robotType, RobotControllerType controllerType, IMicrocontroller microcontroller, IGpioManager io, InputAnalogEnum? toolInputIdentificationEnum, OutputDigitalEnum? toolOutputPowerChannel1, OutputDigitalEnum? toolOutputPowerChannel2, OutputDigitalEnum? toolOutputPowerChannel3, OutputDigitalEnum? toolOutputPowerChannel4, OutputDigitalEnum? toolOutputPowerChannel5, bool heatingCoolingToolPlcUpdateApplied, RobotMountingBase robotMountingBase, RobotFlip? robotFlip, CalibrationValues? calibrationValues)
			: base(physical, robotProvider, robotType, controllerType, microcontroller, io, toolInputIdentificationEnum, toolOutputPowerChannel1, toolOutputPowerChannel2, toolOutputPowerChannel3, toolOutputPowerChannel4, toolOutputPowerChannel5, heatingCoolingToolPlcUpdateApplied, robotMountingBase, robotFlip, calibrationValues)
		{
			// Set here so T3 and T6 need not set it; NumberOfJoints then reads 4 for both.
			EnvironmentManipulationType = RobotEnvironmentManipulationType.FourAxisArm;
		}

		/// <summary>
		/// Configures the controller in a fixed sequence: power mode, low-power and high-power
		/// torque limits, stop-on-torque-limit for each joint, then torque control mode. Each list
		/// holds exactly four entries, the joint count of a four-axis arm. Returns true once all
		/// calls complete; an exception from any provider call reaches the caller.
		/// </summary>
		public override bool Initialize()
		{
			// The power setting is taken from _robotProvider.Robot, not from this instance.
			_robotProvider.PowerHigh = _robotProvider.Robot.GetAllowedPowerHighSetting();
			_robotProvider.SetTorqueLimits(powerHigh: false, new List<int>
			{
				MaximumTorqueLowPowerJAll,
				MaximumTorqueLowPowerJAll,
				MaximumTorqueLowPowerJAll,
				MaximumTorqueLowPowerJAll
			});
			_robotProvider.SetTorqueLimits(powerHigh: true, new List<int>
			{
				MaximumTorqueHighPowerJAll,
				MaximumTorqueHighPowerJAll,
				MaximumTorqueHighPowerJAll,
				MaximumTorqueHighPowerJAll
			});
			// Enables stopping on the torque limit for all four joints.
			_robotProvider.SetTorqueLimitStop(new List<bool>
			{
				true,
				true,
				true,
				true
			});
			_robotProvider.TorqueControlMode = true;
			return true;
		}

		/// <summary>
		/// Returns false without moving while an emergency stop or safety state is active.
		/// Otherwise, if the current Z is above the Z of safety point 1, the arm is lowered by the
		/// difference; at or below that height nothing moves and the result is true.
		/// </summary>
		public override bool ResolveResetStateIssues()
		{
			if (_robotProvider.IsEmergencyStopped || _robotProvider.IsSafetyOn)
			{
				return false;
			}
			// Example: a current Z of 150 and a safety Z of 100 give a downward relative move of
			// 50, while a current Z of 90 skips the move and returns true.
			float currentZ = _robotProvider.Position.Z;
			float safetyZ = _robotProvider.GetSafety(1).XYZ.Z;
			if (currentZ > safetyZ)
			{
				float value = currentZ - safetyZ;
				try
				{
					// The motor is switched on only if it is off; an exception here is ignored and
					// the move is still attempted.
					if (!_robotProvider.Motor)
					{
						_robotProvider.Motor = true;
					}
				}
				catch
				{
				}
				bool flag = false;
				try
				{
					// Moves down relative to the current position by exactly the excess height,
					// ending at the safety Z if the controller carries out the full move.
					flag = _robotProvider.GoRelative(Direction.Down, value, true);
				}
				catch (Exception ex)
				{
					_log.Error($"Failed to send MoveZ {value} command to robot controller.{Environment.NewLine}Exception: {ex.Message}.{Environment.NewLine}Data: {ex.Data}.{Environment.NewLine}Inner Exception: {ex.InnerException}.{Environment.NewLine}Stack Trace: {ex.StackTrace}");
					// A controller exception is logged and reported as not resolved, because
					// the arm was not lowered.
					return false;
				}
				// A refused move is logged and reported as not resolved.
				if (!flag)
				{
					_log.Error($"MoveZ command in Safety State. MoveZ: {value}.");
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// For T3 and T6, NumberOfJoints is 4, so either power level yields [100, 100, 100, 100].
		/// </summary>
		public override List<int> MaximumTorque(bool powerHigh)
		{
			List<int> list = new List<int>(NumberOfJoints);
			for (int i = 0; i < NumberOfJoints; i++)
			{
				list.Add(powerHigh ? MaximumTorqueHighPowerJAll : MaximumTorqueLowPowerJAll);
			}
			return list;
		}

		/// <summary>
		/// Only the 200-family and QuaviDex link layout series are accepted. Any other series throws,
		/// so these arms cannot run on a 400 or 500 series.
		/// </summary>
		public override bool GetDefaultAllowedContinuousPathSetting()
		{
			return base.PhysicalProvider.ModelSeries switch
			{
				ModelSeries.Series200 => false, 
				ModelSeries.Series200ClickWell => false, 
				ModelSeries.SeriesQuaviDexLinkLayoutA => false, 
				ModelSeries.SeriesQuaviDexLinkLayoutB => false, 
				_ => throw new NotSupportedException($"{base.PhysicalProvider.ModelSeries} is not supported."), 
			};
		}

		/// <summary>
		/// Uses the same series list as the continuous-path setting: every accepted series forbids
		/// movement outside the cage, and other series, including 400 and 500, throw.
		/// </summary>
		public override bool GetAllowedMovementOutsideCageSetting()
		{
			return base.PhysicalProvider.ModelSeries switch
			{
				ModelSeries.Series200 => false, 
				ModelSeries.Series200ClickWell => false, 
				ModelSeries.SeriesQuaviDexLinkLayoutA => false, 
				ModelSeries.SeriesQuaviDexLinkLayoutB => false, 
				_ => throw new NotSupportedException($"{base.PhysicalProvider.ModelSeries} is not supported."), 
			};
		}
	}
	/// <summary>
	/// Base for arms with a known joint count; subclasses supply the per-joint torque limits and
	/// the braked joint list.
	/// </summary>
	[DataContract]
	public abstract class JointedArmRobot : Robot
	{
		/// <summary>
		/// Derived on each read from EnvironmentManipulationType. The subclass constructors set
		/// that type in their bodies after the base constructors return, so the value is settled
		/// only once construction finishes. PolarSpinnerAndTurret gives 0, and any other unlisted
		/// type throws.
		/// </summary>
		public int NumberOfJoints => base.EnvironmentManipulationType switch
		{
			RobotEnvironmentManipulationType.SixAxisArm => 6, 
			RobotEnvironmentManipulationType.FourAxisArm => 4, 
			RobotEnvironmentManipulationType.PolarSpinnerAndTurret => 0, 
			_ => throw new NotImplementedException($"NumberOfJoints determination is not implemented for RobotEnvironmentManipulationType: {base.EnvironmentManipulationType}."), 
		};

		/// <summary>
		/// Returns one limit per joint, ordered from joint 1; the flag chooses the high-power or
		/// low-power set.
		/// </summary>
		public abstract List<int> MaximumTorque(bool powerHigh);

		/// <summary>
		/// Holds 1-based joint numbers; the Epson classes list either all six joints or joints 1, 2
		/// and 4.
		/// </summary>
		public abstract List<int> AutomatedBrakes { get; }

		protected JointedArmRobot(IPhysicalProvider physical, IRobotProvider robotProvider, RobotType robotType, RobotControllerType controllerType, IMicrocontroller microcontroller, IGpioManager io, InputAnalogEnum? toolInputIdentificationEnum, OutputDigitalEnum? toolOutputPowerChannel1, OutputDigitalEnum? toolOutputPowerChannel2, OutputDigitalEnum? toolOutputPowerChannel3, OutputDigitalEnum? toolOutputPowerChannel4, OutputDigitalEnum? toolOutputPowerChannel5, bool heatingCoolingToolPlcUpdateApplied, RobotMountingBase? robotMountingBase, RobotFlip? robotFlip, CalibrationValues calibrationValues)
			: base(physical, robotProvider, robotType, controllerType, microcontroller, io, toolInputIdentificationEnum, toolOutputPowerChannel1, toolOutputPowerChannel2, toolOutputPowerChannel3, toolOutputPowerChannel4, toolOutputPowerChannel5, heatingCoolingToolPlcUpdateApplied, robotMountingBase, robotFlip, calibrationValues)
		{
		}
	}
	/// <summary>
	/// Static entry point: the concrete type of the returned Robot, and with it its limits and
	/// series rules, follows robotType.
	/// </summary>
	public sealed class RobotFactory
	{
		/// <summary>
		/// robotProvider may be null and is passed through as given to every constructor.
		/// </summary>
		public static Robot CreateRobot(IPhysicalProvider physical, IRobotProvider? robotProvider, RobotType robotType, RobotControllerType controllerType, IMicrocontroller microcontroller, IGpioManager io, InputAnalogEnum? toolInputIdentificationEnum, OutputDigitalEnum? toolOutputPowerChannel1, OutputDigitalEnum? toolOutputPowerChannel2, OutputDigitalEnum? toolOutputPowerChannel3, OutputDigitalEnum? toolOutputPowerChannel4, OutputDigitalEnum? toolOutputPowerChannel5, bool heatingCoolingToolPlcUpdateApplied, RobotMountingBase robotMountingBase, RobotFlip? robotFlip, CalibrationValues calibrationValues)
		{
			// Picks the concrete class from robotType alone. The C4, LS3 and QuaviDex types ignore
			// the mounting base and flip arguments. Unknown and unlisted types throw.
			return robotType switch
			{
				RobotType.QuaviDexBasic => new CalbetorQuaviDexBasic(physical, robotProvider, robotType, controllerType, microcontroller, io, toolInputIdentificationEnum, toolOutputPowerChannel1, toolOutputPowerChannel2, toolOutputPowerChannel3, toolOutputPowerChannel4, toolOutputPowerChannel5, calibrationValues), 
				RobotType.C4 => new EpsonC4(physical, robotProvider, robotType, controllerType, microcontroller, io, toolInputIdentificationEnum, toolOutputPowerChannel1, toolOutputPowerChannel2, toolOutputPowerChannel3, toolOutputPowerChannel4, toolOutputPowerChannel5, heatingCoolingToolPlcUpdateApplied, calibrationValues), 
				RobotType.T3 => new EpsonT3(physical, robotProvider, robotType, controllerType, microcontroller, io, toolInputIdentificationEnum, toolOutputPowerChannel1, toolOutputPowerChannel2, toolOutputPowerChannel3, toolOutputPowerChannel4, toolOutputPowerChannel5, heatingCoolingToolPlcUpdateApplied, robotMountingBase, robotFlip, calibrationValues), 
				RobotType.T6 => new EpsonT6(physical, robotProvider, robotType, controllerType, microcontroller, io, toolInputIdentificationEnum, toolOutputPowerChannel1, toolOutputPowerChannel2, toolOutputPowerChannel3, toolOutputPowerChannel4, toolOutputPowerChannel5, heatingCoolingToolPlcUpdateApplied, robotMountingBase, robotFlip, calibrationValues), 
				RobotType.LS3 => new EpsonLs3(physical, robotProvider, robotType, controllerType, microcontroller, io, toolInputIdentificationEnum, toolOutputPowerChannel1, toolOutputPowerChannel2, toolOutputPowerChannel3, toolOutputPowerChannel4, toolOutputPowerChannel5, heatingCoolingToolPlcUpdateApplied, calibrationValues), 
				RobotType.Unknown => throw new NotImplementedException("This method needs to be removed from the project."), 
				_ => throw new NotImplementedException($"Robot < {robotType} > is not implemented"), 
			};
		}
	}
	/// <summary>
	/// Holder for optional arm flip settings; Arm is null when none are given.
	/// </summary>
	[Serializable]
	[DataContract]
	public class RobotFlip
	{
		public RobotFlipArm? Arm { get; set; }
	}
	/// <summary>
	/// The defaults apply whenever an instance is created, so XML that omits an attribute keeps the
	/// value set here. The four numbers are written as XML attributes, and Position as a child
	/// element.
	/// </summary>
	[Serializable]
	[DataContract]
	public class RobotFlipArm
	{
		[XmlAttribute]
		public double HighSpeed { get; set; } = 2000.0;

		[XmlAttribute]
		public double HighAcceleration { get; set; } = 4000.0;

		[XmlAttribute]
		public double LowSpeed { get; set; } = 400.0;

		[XmlAttribute]
		public double LowAcceleration { get; set; } = 800.0;

		/// <summary>
		/// Optional position; null is allowed.
		/// </summary>
		public SixAxisPoint? Position { get; set; }
	}
}

/*
 * Common contract for a motor controller device: per-axis position, velocity, acceleration and
 * current commands, homing, stopping, parking, and error reports as string lists. Axes are
 * selected by an int index. The motion and query methods return bool, and queries hand back their
 * values through nullable out parameters.
 */
using System.Collections.Generic;
using Calbetor.Hardware.Devices;
using Calbetor.Hardware.MotorController.Caps;
using Newtonsoft.Json;

namespace Calbetor.Hardware.MotorController.Devices
{
	/// <summary>
	/// With opt-in serialization, only the JsonProperty members, UniqueIdentifier and
	/// DeviceConfiguration, are written, so Axes is left out. The JsonConverter attribute routes
	/// the type through MotorControllerDeviceConverter.
	/// </summary>
	[JsonObject(MemberSerialization.OptIn)]
	[JsonConverter(typeof(MotorControllerDeviceConverter))]
	public interface IMotorControllerDevice : IDevice<MotorControllerDeviceCaps>
	{
		[JsonProperty]
		string UniqueIdentifier { get; set; }

		[JsonProperty]
		MotorControllerDeviceConfiguration DeviceConfiguration { get; }

		IList<MotorControllerAxis> Axes { get; }

		bool SetAbsolutePosition(int axis, int positionAbsolute);

		bool PositionRelative(int axis, int positionRelative);

		bool PositionStored(int axis, int positionStore);

		bool GetAbsolutePosition(int axis, out int? position);

		bool GetPositionAbsoluteBounds(int axis, out int? minPosition, out int? maxPosition);

		bool SetStoredPosition(int axis, int positionToStore);

		bool Stop(int axis);

		bool EStop(int axis);

		bool Home(int axis);

		bool Park(bool power);

		bool GetVelocityBounds(int axis, out int? minVelocity, out int? maxVelocity);

		bool GetAccelerationBounds(int axis, out int? minAcceleration, out int? maxAcceleration);

		bool GetIsBusy(int axis, out bool? isBusy);

		bool Velocity(int axis, int velocity);

		bool Acceleration(int axis, int acceleration);

		bool IsMoving(int axis);

		bool SetRunCurrent(int axis, double current);

		List<string> GetHumanReadableErrorState();

		List<string> GetEngineeringErrorState();
	}
}

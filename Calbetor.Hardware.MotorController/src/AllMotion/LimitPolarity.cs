namespace Calbetor.Hardware.MotorController.Devices.AllMotion
{
	/// <summary>
	/// Only 0 and 1 are defined.
	/// </summary>
	public enum LimitPolarity
	{
		/// <summary>
		/// If 0, then the Limit Switch is "Normally Closed"
		/// </summary>
		NormallyClosed = 0,
		/// <summary>
		/// If 1, then the Limit Switch is "Normally Open".
		/// </summary>
		NormallyOpen = 1
	}
}

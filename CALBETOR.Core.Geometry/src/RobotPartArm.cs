namespace CALBETOR.Core.Geometry
{
	/// <summary>
	/// This is used to determine whether or not the robot is on its left or right shoulder.
	/// None is used for yaw spindles, etc.
	/// </summary>
	public enum RobotPartArm
	{
		/// <summary>
		/// Members are compared by name and position; None marks parts with no shoulder side.
		/// </summary>
		Righty,
		Lefty,
		None,
		/// <summary>
		/// Every arm at once; the robot provider's default where a call names no arm.
		/// </summary>
		All,
	}
}

/*
 * Event data that pairs a tool identifier, which goes to the base, with the robot that reported
 * it.
 */
namespace BioAssemblyBot.Core.Physical
{
	public class RobotToolIdentifiedEventArgs : ToolHolderToolIdentifiedEventArgs
	{
		private readonly Robot ifo;

		public Robot Robot => ifo;

		public RobotToolIdentifiedEventArgs(Robot robot, ToolIdentifier toolIdentifier)
			: base(toolIdentifier)
		{
			ifo = robot;
		}
	}
}

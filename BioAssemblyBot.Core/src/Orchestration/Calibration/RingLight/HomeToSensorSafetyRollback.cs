/*
 * Runs the base class's ring-light path backwards, from the point near the sensor to the path's
 * first point.
 */
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Provider;

namespace BioAssemblyBot.Core.Orchestration.Calibration.RingLight
{
    public sealed class HomeToSensorSafetyRollback : HomeToSensorSafetyOrchestration
    {
        public HomeToSensorSafetyRollback(IRobotProvider robot, IEventSender eventSender, ToolType toolType) : base(robot, eventSender, toolType, nameof(HomeToSensorSafetyRollback))
        {
            // List.Reverse works in place on the list the base constructor fetched, before any
            // Execute call uses it.
            _pathToSafetyNearSensor.Reverse();
        }
    }
}

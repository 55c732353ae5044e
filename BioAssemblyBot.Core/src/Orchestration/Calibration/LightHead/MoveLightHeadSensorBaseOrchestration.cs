/*
 * Gives the light-head sensor move steps access to positions and distances recorded by an earlier
 * GetLightHeadSensorPointsOrchestration step. Every property read looks that step up again through
 * GetPreviousOrchestration and caches nothing, so subclasses always see the values that step holds
 * at that moment. If the lookup yields null, each property yields null as well, and each subclass
 * decides for itself whether that is an error. Subclasses therefore have to run after the points
 * step in the same sequence.
 */
using CALBETOR.Core.Geometry;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Provider;

namespace BioAssemblyBot.Core.Orchestration.Calibration.LightHead;

public abstract class MoveLightHeadSensorBaseOrchestration : PrintStateOrchestration
{
    protected MoveLightHeadSensorBaseOrchestration(IRobotProvider robot, string name) : base(robot, name) { }

    /// <summary>
    /// Called again by every property getter below; the null-conditional reads in the getters turn
    /// a missing result into a null value rather than an exception.
    /// </summary>
    private GetLightHeadSensorPointsOrchestration GetPreviousOrchestrationResults()
    {
        var getLightHeadSensorPointsOrchestration = GetPreviousOrchestration<GetLightHeadSensorPointsOrchestration>();

        return getLightHeadSensorPointsOrchestration;
    }

    protected SixAxisPoint? AboveSensorPosition
    {
        get
        {
            var aboveSensorPosition = GetPreviousOrchestrationResults()?.AboveSensorPosition;

            return aboveSensorPosition;
        }
    }

    protected SixAxisPoint? SensorTriggerPosition
    {
        get
        {
            var sensorTriggerPosition = GetPreviousOrchestrationResults()?.SensorTriggerPosition;

            return sensorTriggerPosition;
        }
    }

    protected SixAxisPoint? TipDetectEntryPosition
    {
        get
        {
            var tipDetectEntryPosition = GetPreviousOrchestrationResults()?.TipDetectEntryPosition;

            return tipDetectEntryPosition;
        }
    }

    protected double? DistanceOutside
    {
        get
        {
            var distanceOutside = GetPreviousOrchestrationResults()?.DistanceOutside;

            return distanceOutside;
        }
    }

    protected double? DistanceAboveToStart
    {
        get
        {
            var distanceAboveToStart = GetPreviousOrchestrationResults()?.DistanceAboveToStart;

            return distanceAboveToStart;
        }
    }
}

/*
 * Looks up the light head sensor calibration for the tool currently on the robot and derives the
 * positions and distances a light head calibration routine needs. Execute picks the
 * LightHeadPositions entry whose ToolType matches the tool. It then picks the light sensor offset
 * whose lens diameter is within 0.1 of the value given to the constructor, and adjusts the trigger
 * height and start distance by that offset's working distance Z offset. With no tool mounted, it
 * finishes without setting anything. A head with no calibration entry, or with no matching lens
 * offset, faults, sends an error event and raises the exception callback.
 */
using CALBETOR.Core.Geometry;
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.Calibration.LightHead;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Provider;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BioAssemblyBot.Core.Orchestration.Calibration.LightHead
{
    public class GetLightHeadSensorPointsOrchestration : PrintStateOrchestration
    {
        private readonly ILog log = LogManager.GetLogger(typeof(GetLightHeadSensorPointsOrchestration));
        private readonly IEventSender eventSender;
        private readonly IPhysicalProvider physicalProvider;

        /// <summary>
        /// The calibrated trigger position, raised or lowered by the lens's working distance Z
        /// offset.
        /// </summary>
        public SixAxisPoint SensorTriggerPosition;
        public SixAxisPoint AboveSensorPosition;

        public SixAxisPoint TipDetectEntryPosition;
        /// <summary>
        /// Copied unchanged from calibration; null until Execute finds a calibrated tool.
        /// </summary>
        public double? DistanceOutside;

        public double? DistanceAboveToStart;

        private readonly float focusingLensDiameter;

        public GetLightHeadSensorPointsOrchestration(IRobotProvider robotProvider, IEventSender eventSender, IPhysicalProvider physicalProvider, float focusingLensDiameter) : base(robotProvider, "Get Light Head Sensor Points Orchestration")
        {
            this.eventSender = eventSender;
            this.physicalProvider = physicalProvider;
            this.focusingLensDiameter = focusingLensDiameter;

            var requirements = new List<OrchestrationValidation>
            {
                new OrchestrationValidation(()=>
                    this.Robot != null, "Must have robot provider"),
                new OrchestrationValidation(()=>
                    this.physicalProvider != null, "Must have non-null physical provider"),
                new OrchestrationValidation(()=>
                    this.eventSender != null,"sdfsdfsdfsdf")
            };
            Requirements = requirements.AsReadOnly();
        }

        public override void Execute()
        {
            Status = OrchestratalStatus.Executing;
            try
            {
                var skip = false;
                var tool = physicalProvider.Robot.CurrentTool();

                if (tool == null)
                {
                    skip = true;
                }
                if (!skip)
                {
                    var position = ReadOnlyCalibration.LightHeadMeasurement.LightHeadPositions.FirstOrDefault(x => x.ToolType == tool.ToolType);
                    if (position == null)
                    {
                        throw new RobotException(String.Format("No calibration data for selected head: {0}", tool.ToolType));
                    }
                    this.TipDetectEntryPosition = new SixAxisPoint(position.TipDetectEntryPosition);
                    this.SensorTriggerPosition = new SixAxisPoint(position.SensorTriggerPosition);
                    // The tolerance is strict, so a 0.5 lens matches entries above 0.4 and below
                    // 0.6; First takes the earliest listed match and throws if none exists.
                    var lightSensorOffset = position.LightSensorOffsets.First(x => Math.Abs(x.FocusingLensDiameter - this.focusingLensDiameter) < 0.1f);
                    this.SensorTriggerPosition.XYZ.Z += (float)lightSensorOffset.WorkingDistanceZOffset;
                    this.DistanceAboveToStart = position.DistanceAboveToStart;
                    // A negative offset lowers the trigger point, so the start distance grows by
                    // the same amount: start 10 with offset -2 gives 12. A positive offset leaves
                    // the distance at 10.
                    if(lightSensorOffset.WorkingDistanceZOffset < 0)
                    {
                        this.DistanceAboveToStart = this.DistanceAboveToStart - lightSensorOffset.WorkingDistanceZOffset;
                    }
                    this.DistanceOutside = position.DistanceOutside;
                    // The calibrated distance is used here, not the adjusted one, and the raw
                    // trigger position is used, so AboveSensorPosition ignores the lens offset.
                    var above = position.DistanceAboveToStart;
                    AboveSensorPosition = new SixAxisPoint(position.SensorTriggerPosition);
                    AboveSensorPosition.XYZ.Z += (float)above;
                }
            }
            catch (Exception ex)
            {
                Status = OrchestratalStatus.Faulted;
                log.Error("Exception Thrown", ex);
                eventSender.SendEvent("Light Calibration System", BabEvent.SeverityLevel.Error, null);
                FireOnExceptionThrown(new OrchestrationException(this,"Exception thrown: " + ex.Message));
                return;
            }
            Status = OrchestratalStatus.Finished;
        }
    }
}

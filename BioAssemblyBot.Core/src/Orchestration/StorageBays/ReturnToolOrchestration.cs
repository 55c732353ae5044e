using System;
using System.Linq;
using CALBETOR.Core.Geometry;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Orchestration.Movement;
using BioAssemblyBot.Core.Physical;
using log4net;
using BioAssemblyBot.Core.Provider;

namespace BioAssemblyBot.Core.Orchestration.StorageBays
{
    /// <summary>
    /// Lowers the held tool into its bay at low speed; the connector is released by a later step.
    /// </summary>
    public sealed class ReturnToolOrchestration : StorageBayOrchestration
    {
        private readonly ILog m_Log = LogManager.GetLogger(typeof(ReturnToolOrchestration));

        private readonly IEventSender m_EventSender;
        private readonly StorageBay m_StorageBay;
        private readonly RobotPartArm m_Arm;

        public ReturnToolOrchestration(IRobotProvider robot, IEventSender eventSender, IPhysicalProvider physicalProvider, StorageBay storageBay, RobotPartArm arm = RobotPartArm.All)
            : base(robot, physicalProvider, nameof(ReturnToolOrchestration))
        {
            m_EventSender = eventSender;
            m_StorageBay = storageBay;
            m_Arm = arm;
        }

        /// <inheritdoc />
        public override void Execute()
        {
            Status = OrchestratalStatus.Executing;

            try
            {
                // Log the event
                m_Log.InfoFormat("Return Tool {0}", m_StorageBay.Number);

                // Update the robot actions
                Robot.StepDescription = $"Return Tool {m_StorageBay.Number + 1}";

                // Set higher power due to the way distances and gravity work on setting down tools
                if (ReadOnlyCalibration.StorageBays.UseHighPowerInCollisionZone)
                {
                    Robot.PowerHigh = Robot.Robot.GetAllowedPowerHighSetting();
                }
                else
                {
                    // The power setting is always assigned, choosing the high or low allowed
                    // value, so a previous setting never carries over.
                    Robot.PowerHigh = Robot.Robot.GetAllowedPowerLowSetting();
                }

                // Slower speed for returning back
                Robot.Speed = ReadOnlyCalibration.StorageBays.LowSpeed;
                Robot.Acceleration = ReadOnlyCalibration.StorageBays.LowAcceleration;

                // Approach directly from above, this will not intersect with any neighboring tools.
                if (!Robot.LinearMoveInLocal(m_StorageBay.Position.XYZ, 1, m_Arm))
                {
                    // Exception here used mostly when an arm in the middle way will collide with ambient
                    // storage bay in.
                    throw new RobotException("Some problem returning the tool, there is interference with the defined path of motion.");
                }
            }
            catch (Exception e)
            {
                Status = OrchestratalStatus.Faulted;
                m_Log.WarnFormat("Exception trying to return back Tool at Storage Bay: {0} exception: {1}",
                    m_StorageBay.Number, e);
                m_EventSender.SendEvent($"Error did not return tool {m_StorageBay.Number + 1}", BabEvent.SeverityLevel.Error);
                FireOnExceptionThrown(new OrchestrationException(this, @"Error Collection tool. Exception: " + e.Message));
                return;
            }

            Status = OrchestratalStatus.Finished;
        }
    }
}

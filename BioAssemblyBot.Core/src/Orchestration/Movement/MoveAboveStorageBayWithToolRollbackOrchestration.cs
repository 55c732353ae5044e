/*
 * Rolls back a move above a storage bay. It moves the arm out of the bay area at low speed, then
 * raises the toolhead to safety at high speed when ShouldRunMoveToSafetyInStorageBayRollback
 * allows it for this bay number. Only T-slot connector calibration is handled. Any exception sets
 * Status to Faulted, sends an error event and raises an OrchestrationException.
 */
using CALBETOR.Core.Geometry;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Orchestration.Utilities;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Provider;
using log4net;
using System;

namespace BioAssemblyBot.Core.Orchestration.Movement
{
    public sealed class MoveAboveStorageBayWithToolRollbackOrchestration : StorageBayOrchestration
    {
        private readonly IPhysicalProvider _physicalProvider;
        private readonly IEventSender _eventSender;
        private readonly ILog _log;
        private readonly StorageBay _storageBay;
        private readonly RobotPartArm _arm;

        public MoveAboveStorageBayWithToolRollbackOrchestration(IRobotProvider robot, IEventSender eventSender, IPhysicalProvider physicalProvider, StorageBay storageBay, RobotPartArm arm = RobotPartArm.All)
            : base(robot, physicalProvider, nameof(MoveAboveStorageBayWithToolRollbackOrchestration))
        {
            _log = LogManager.GetLogger(typeof(MoveAboveStorageBayWithToolRollbackOrchestration));
            _physicalProvider = physicalProvider;
            _eventSender = eventSender;
            _storageBay = storageBay;
            _arm = arm;
        }

        public override void Execute()
        {
            Status = OrchestratalStatus.Executing;

            try
            {
                _log.Info(string.Format("Rolling Back to Above Bay {0}", _storageBay.Number));
                Robot.StepDescription = string.Format("Rolling Back to Above Bay {0}", _storageBay.Number + 1);

                // Called before power, speed and acceleration are set, ahead of any motion.
                Robot.PrepareToMove();

                // Uses the allowed high power setting in every case, with no calibration flag
                // choosing between high and low.
                Robot.PowerHigh = Robot.Robot.GetAllowedPowerHighSetting();
                Robot.Speed = ReadOnlyCalibration.StorageBays.LowSpeed;
                Robot.Acceleration = ReadOnlyCalibration.StorageBays.LowAcceleration;

                // Without T-slot connectors the rollback throws. The catch below reports this as a
                // fault.
                if (ReadOnlyCalibration.StorageBays.TSlotConnectors)
                {
                    MoveOutsideStorageBay(_storageBay, _arm);
                }
                else
                {
                    throw new NotSupportedException("TSlotConnectors are only supported.");
                }

                // Best practice guidance is to raise toolhead to safety Z to protect toolhead and plate under it.
                if (ShouldRunMoveToSafetyInStorageBayRollback(_storageBay.Number))
                {
                    // Speed and acceleration are raised only for the move to safety, after the
                    // tool has left the bay at low speed.
                    Robot.Speed = ReadOnlyCalibration.StorageBays.HighSpeed;
                    Robot.Acceleration = ReadOnlyCalibration.StorageBays.HighAcceleration;
                    // MoveToSafety reports failure by returning false. That result becomes an
                    // exception so it follows the same fault path.
                    if (!Robot.MoveToSafety(true, true))
                    {
                        throw new RobotException("Error moving to safety");
                    }
                }

            }
            catch (Exception ex)
            {
                Status = OrchestratalStatus.Faulted;
                _log.WarnFormat("Error Running MoveAboveStorageBayWithTool  {0} Orchestration{1}", _storageBay.Number, ex);
                _eventSender.SendEvent($"Error Moving to Bay {_storageBay.Number + 1}", BabEvent.SeverityLevel.Error);
                FireOnExceptionThrown(new OrchestrationException(this, "Execution of MoveAboveStorageBayWithToolRollback Failed: " + ex.Message));
                return;
            }

            // Completion is the default status for the this step. upon reaching this point, the orchestration has succeeded.
            Status = OrchestratalStatus.Finished;
        }
    }
}

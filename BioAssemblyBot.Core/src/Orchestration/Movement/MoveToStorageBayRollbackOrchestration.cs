/*
 * Backs the robot out of a storage bay to an approach point above the bay top, and may then move
 * to safety. The constructor publishes a read-only list of seven requirement checks, which Execute
 * does not consult itself. Execute prepares the move, sets the allowed high power and the storage
 * bays' high speed and acceleration, and goes in local coordinates to the approach point using the
 * bay's orientation. It calls MoveToSafety(true, true) only when
 * ShouldRunMoveToSafetyInStorageBayRollback allows it for this bay. Failures set Faulted, log and
 * raise the orchestration exception without sending an event.
 */
namespace BioAssemblyBot.Core.Orchestration.Movement
{
    using BioAssemblyBot.Core.Orchestration.Utilities;

    using CALBETOR.Core.Geometry;
    using System;
    using System.Collections.Generic;
    using BioAssemblyBot.Core.Orchestration.Components;
    using BioAssemblyBot.Core.Calibration;

    /// <summary>
    /// Moves the robot back above a storage bay.
    /// </summary>
    public sealed class MoveToStorageBayRollbackOrchestration : StorageBayOrchestration
    {
        private readonly BioAssemblyBot.Core.Physical.IPhysicalProvider physicalProvider;

        private readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(MoveToStorageBayRollbackOrchestration));
        private readonly BioAssemblyBot.Core.Physical.StorageBay bay;

        public MoveToStorageBayRollbackOrchestration(BioAssemblyBot.Core.Provider.IRobotProvider robot, BioAssemblyBot.Core.Physical.IPhysicalProvider physicalProvider, BioAssemblyBot.Core.Physical.StorageBay bay, string name) : base(robot, physicalProvider, name)
        {
            this.physicalProvider = physicalProvider;
            this.bay = bay;

            // Each entry pairs a predicate with a localized message. The lambdas capture the
            // constructor's robot argument and are evaluated only when the requirement list is
            // checked, not here.
            this.Requirements = new List<OrchestrationValidation>
            {
                    new OrchestrationValidation(() => robot.PowerHigh == false, Localize(-73305826)),
                    new OrchestrationValidation(() => robot.Robot.GetAllowedPowerHighSetting(), Localize(-73305807)),
                    new OrchestrationValidation(() => robot.Robot.HasTool(false) == true, Localize(-73305788)),
                    new OrchestrationValidation(() => robot.Speed == ReadOnlyCalibration.StorageBays.HighSpeed, Localize(-73305881)),
                    new OrchestrationValidation(() => robot.Acceleration == ReadOnlyCalibration.StorageBays.HighAcceleration, Localize(-73305826)),

                    new OrchestrationValidation(() => robot.GetFullPosition(0)[0].X < -42, Localize(-73305924)),
                    new OrchestrationValidation(() => robot.GetFullPosition(0)[0].Y < -42, Localize(-73305959))
            }.AsReadOnly();
        }

        /// <summary>
        /// Executes this orchestration.
        /// </summary>
        public override void Execute()
        {
            this.Status = BioAssemblyBot.Core.Orchestration.Components.OrchestratalStatus.Executing;
            try
            {
                this.log.InfoFormat(string.Format(Localize(-73333841), this.bay.Number));
                Robot.StepDescription = string.Format(Localize(-73333841), this.bay.Number + 1);

                var storageTop = this.bay.Position.XYZ;
                // The bay's U, V and W are copied into a Point3d, which GoInLocal takes as the
                // orientation.
                var uvv = new Point3d(this.bay.Position.UVW.U, this.bay.Position.UVW.V, this.bay.Position.UVW.W);
                // Only Z is offset. For example, a bay top at Z 100 with an approach distance of
                // 30 gives an approach point at Z 130 with the same X and Y.
                var storageTopApproach = new Point3d((double)storageTop.X, (double)storageTop.Y, (storageTop.Z + ReadOnlyCalibration.StorageBays.RetrieveApproachDistanceAbove));

                // PrepareToMove runs before power, speed and acceleration are applied for this
                // move.
                Robot.PrepareToMove();
                Robot.PowerHigh = Robot.Robot.GetAllowedPowerHighSetting();
                Robot.Speed = ReadOnlyCalibration.StorageBays.HighSpeed;
                Robot.Acceleration = ReadOnlyCalibration.StorageBays.HighAcceleration;
                // A false return from the approach move stops the rollback before any move to
                // safety.
                if (!Robot.GoInLocal(storageTopApproach, uvv))
                {
                    throw new RobotException(Localize(-73332685));
                }

                // Short-circuit evaluation means MoveToSafety runs only when the base check
                // returns true for this bay. When the check returns false, the rollback finishes
                // at the approach point.
                if (this.ShouldRunMoveToSafetyInStorageBayRollback(this.bay.Number) && !Robot.MoveToSafety(true, true))
                {
                    throw new RobotException(Localize(-73302021));
                }
            }
            catch (Exception ex)
            {
                this.Status = BioAssemblyBot.Core.Orchestration.Components.OrchestratalStatus.Faulted;
                this.log.Error(Localize(-73333833), ex);
                FireOnExceptionThrown(new BioAssemblyBot.Core.Orchestration.Components.OrchestrationException(this, Localize(-73333677) + ex.Message));
                return;
            }

            this.Status = BioAssemblyBot.Core.Orchestration.Components.OrchestratalStatus.Finished;
        }

    }
}

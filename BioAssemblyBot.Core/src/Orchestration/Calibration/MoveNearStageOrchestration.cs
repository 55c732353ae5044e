/*
 * Moves the robot from wherever it is to a point just above the stage, using two relative moves.
 * The target is the calibrated stage point, with its Z raised by the tool offset's Z and by a
 * clearance value from the physical calibration. Subtracting the current robot position gives the
 * distance to travel. The XY part is moved first and the Z part second. The constructor registers
 * requirement checks that both providers were supplied. A failed move logs the error, sets Status
 * to Faulted and raises an OrchestrationException; on success Status becomes Finished.
 */
using System;
using System.Collections.Generic;
using CALBETOR.Core.Geometry;
using BioAssemblyBot.Core;
using BioAssemblyBot.Core.Calibration.ToolSensor;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Provider;
using log4net;

namespace BioAssemblyBot.Core.Orchestration.Calibration;

public sealed class MoveNearStageOrchestration : PrintStateOrchestration
{
    /// <summary>
    /// The same message is used for both move failures and for the log entry.
    /// </summary>
    private const string ErrorMoveNearStageErrorMessage = "Failed to move near the stage.";

    private readonly IPhysicalProvider _physical;
    private readonly IToolOffsetProvider _tipOffsetProvider;
    private readonly ILog _log = LogManager.GetLogger(typeof(MoveNearStageOrchestration));

    public MoveNearStageOrchestration(IRobotProvider robot, Core.Physical.IPhysicalProvider physical,
        Core.Calibration.ToolSensor.IToolOffsetProvider tipOffsetProvider) : base(robot, "MoveNearStage")
    {
        _physical = physical;
        _tipOffsetProvider = tipOffsetProvider;

        // Each OrchestrationValidation pairs a condition with the text to report when that
        // condition is false.
        var requirements = new List<OrchestrationValidation>
        {
            new(() => _physical is not null, "_physical not initialized"),
            new(() => _tipOffsetProvider is not null, "_tipOffsetProvider not initialized"),
        };
        Requirements = requirements.AsReadOnly();
    }

    public override void Execute()
    {
        try
        {
            var currentRobotPosition = Robot.Position;

            // Example: a stage point of (200, 150, 10), a tool offset Z of 30 and a clearance of 5
            // give a target of (200, 150, 45). With the robot at (180, 150, 60), the delta is (20,
            // 0, -15).
            var delta = new Point3d(
                            // Slightly above tip sensor hole.
                            ReadOnlyCalibration.TipToStageOffset.PointOnStage.X,
                            ReadOnlyCalibration.TipToStageOffset.PointOnStage.Y,
                            ReadOnlyCalibration.TipToStageOffset.PointOnStage.Z + _tipOffsetProvider.Offset.Z + _physical.CalibrationValues.Default.ZAvoidOtherObjectsFudgeFactor) // so polymer mass misses us	
                        - currentRobotPosition;  // how far to move from current robot position

            // XY then Z to avoid Z gantry underflow.
            if (!Robot.LinearRelativeMoveInLocal(1, delta.X, delta.Y))
            {
                throw new RobotException(ErrorMoveNearStageErrorMessage);
            }

            // default passes zero for the X and Y parameters, so this second move travels along Z
            // only.
            if (!Robot.LinearRelativeMoveInLocal(1, default, default, delta.Z))
            {
                throw new RobotException(ErrorMoveNearStageErrorMessage);
            }
        }
        catch (Exception ex)
        {
            _log.Error(ErrorMoveNearStageErrorMessage, ex);
            // The return below skips the Finished assignment, so Status stays Faulted.
            Status = OrchestratalStatus.Faulted;
            FireOnExceptionThrown(new OrchestrationException(this, "** MoveNearStageOrchestration() " + ex.Message));
            return;
        }
        Status = OrchestratalStatus.Finished;
    }
}

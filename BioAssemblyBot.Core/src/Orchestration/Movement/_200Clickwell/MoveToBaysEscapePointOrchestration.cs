/*
 * Makes one linear move with the Left arm to a bay's escape point, which the base class builds
 * from the flip arm's current pose, the Left-arm outside-bay X and the bay's orientation. Execute
 * marks the routine Executing, then Finished on success. On any exception, including a failed
 * move, it marks it Faulted, logs a warning, sends an error event and raises an
 * OrchestrationException.
 */
using CALBETOR.Core.Geometry;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Provider;

namespace BioAssemblyBot.Core.Orchestration.Movement._200Clickwell;

using System;
using System.Collections.Generic;
using Physical;

/// <summary>
/// Moves straight to a bay's escape point with the Left arm. Only the 200 ClickWell model series is
/// supported.
/// </summary>
public class MoveToBaysEscapePointOrchestration : MoveLeftSide200ClickWellOrchestration
{
    /// <summary>
    /// The base constructor looks up the bay at the origin and a bay with no position, so
    /// construction throws if either is missing.
    /// </summary>
    public MoveToBaysEscapePointOrchestration(IRobotProvider robot, IEventSender eventSender, IPhysicalProvider physicalProvider, StorageBay bay) 
        : base(robot, eventSender, nameof(MoveToBaysEscapePointOrchestration), physicalProvider, bay)
    {
    }

    public override void Execute()
    {
        Status = OrchestratalStatus.Executing;
        try
        {
            var infoMessage = $"Moving to Storage Bay {Bay.Number} escape point.";
            Log.Info(infoMessage);
            Robot.StepDescription = infoMessage;
            // Any other model series throws NotSupportedException, which the catch block turns
            // into a fault.
            if (PhysicalProvider.ModelSeries == ModelSeries.Series200ClickWell)
            {
                // The point is computed at call time, so Y and Z are wherever the arm currently
                // is.
                SixAxisPoint escapePoint = GetStorageBayEscapePoint(Bay);

                // A false return becomes a RobotException so the catch block faults the routine.
                if (!Robot.LinearMoveInLocal(escapePoint, 1, RobotPartArm.Lefty))
                {
                    throw new RobotException($"Unable to move to storage bay {Bay.Number} escape point.");
                }
            }
            else
            {
                throw new NotSupportedException($"PhysicalProvider modelSeries not supported: {PhysicalProvider.ModelSeries}");
            }
        }
        catch (Exception? ex)
        {
            Status = OrchestratalStatus.Faulted;
            // The message carries the full exception text and stack trace for both the log and the
            // event.
            string errorMessage = $"Failed to move to storage bay number '{Bay.Number}', threw exception: {ex}, Stack trace: {ex.StackTrace}";
            Log.WarnFormat(errorMessage);
            EventSender.SendEvent(errorMessage, BabEvent.SeverityLevel.Error);
            FireOnExceptionThrown(new OrchestrationException(this, $"MoveToBaysEscapePointOrchestration Orchestration Failed with exception. | {ex.Message}"));
            return;
        }
        Status = OrchestratalStatus.Finished;
    }
}

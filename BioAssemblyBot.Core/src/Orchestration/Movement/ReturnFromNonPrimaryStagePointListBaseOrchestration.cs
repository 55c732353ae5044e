/*
 * Backs the robot out of any stage whose 2D area contains its current position by following that
 * stage's transition point list in reverse order. Every stage except the one named by
 * TightPresetID is checked against the position read once before the loop. As a result, each
 * matching stage's list is followed in turn, even after earlier moves. Status ends Finished only
 * if no exception occurs.
 */
using BioAssemblyBot.Core.Calibration.RobotCalibration;
using BioAssemblyBot.Core.Extensions;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Physical;
using log4net;
using System;
using System.Linq;

namespace BioAssemblyBot.Core.Orchestration.Movement
{
    /// <summary>
    /// Basic Orchestration for returning from a staging point.
    /// Works without requiring any additional info. 
    /// Tries to be fastest returning to the primary stage.
    /// </summary>
    public class ReturnFromNonPrimaryStagePointListBaseOrchestration : MoveTransitionPointListBaseOrchestration
    {

        readonly ILog logger;
        readonly IEventSender sender;
        readonly IPhysicalProvider physicalProvider;

        public ReturnFromNonPrimaryStagePointListBaseOrchestration(BioAssemblyBot.Core.Provider.IRobotProvider robot, IEventSender eventSender, IPhysicalProvider physicalProvider)
            : base(robot, nameof(ReturnFromNonPrimaryStagePointListBaseOrchestration))
        {
            logger = LogManager.GetLogger(typeof(ReturnFromNonPrimaryStagePointListBaseOrchestration));
            sender = eventSender;
            this.physicalProvider = physicalProvider;
        }

        public override void Execute()
        {
            Status = OrchestratalStatus.Executing;
            try
            {
                var p = Robot.Position;

                foreach (var t in physicalProvider.Stages)
                {
                    if (t.Name == StringTableBAB.TightPresetID)
                        continue; //Not a fixed positioning aid

                    if (t.Contains2D(p))
                    {
                        // Reversing the copy turns the stage's point sequence into the exit path
                        // while leaving the stage's own list in its order.
                        var l = t.TransitionPointList.ToList();//list is read only
                        // A stage with an empty list contains the position but causes no movement.
                        if (l.IsNotEmpty())
                        {
                            l.Reverse();
                            FollowTransitionPointList(l);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception stops the remaining stages, logs the full exception text, sends an
                // Error event and raises an OrchestrationException; the return keeps the status
                // Faulted.
                Status = OrchestratalStatus.Faulted;
                var errString = $"Return Point Base failed: {e}";
                logger.Error(errString);
                sender.SendEvent(errString, BabEvent.SeverityLevel.Error);
                FireOnExceptionThrown(new OrchestrationException(this, "Return Point Base Orchestration Error: " + e.Message));
                return;
            }
            Status = OrchestratalStatus.Finished;
        }

    }
}

/*
 * Collects the center, left and right stage leveling samples from earlier sibling orchestrations
 * and saves them together as the stage level measurements. It walks the PreviousSibling chain
 * backwards from this step, so it must come after the leveling steps in the same sequence. A
 * missing sample or any exception ends with Faulted status and nothing saved.
 */
using System.Collections.Generic;
using BioAssemblyBot.Core.Physical;

namespace BioAssemblyBot.Core.Orchestration.Calibration
{
    public sealed class SaveAutomaticStageLevelingResultsOrchestration : Components.Orchestration
    {
        public SaveAutomaticStageLevelingResultsOrchestration()
        {
            var validations = new List<Components.OrchestrationValidation>();
            Requirements = validations.AsReadOnly();
        }

        public override void Execute()
        {
            Status = Components.OrchestratalStatus.Executing;

            try
            {
                Interfaces.IOrchestration orchestration = PreviousSibling;

                CALBETOR.Core.Geometry.Point3d levelingCenter = null;
                CALBETOR.Core.Geometry.Point3d levelingRight = null;
                CALBETOR.Core.Geometry.Point3d levelingLeft = null;

                // The walk goes from the nearest earlier sibling backwards, so when two leveling
                // steps share a position, the one farther back is assigned last and wins. For
                // example, with siblings A(Center, p1), then B(Center, p2), then this step,
                // levelingCenter ends as p1.
                while (orchestration != null)
                {
                    var leveling = orchestration as StageLevelingOrchestration;
                    // A sibling that is not a leveling step makes leveling null, and a null switch
                    // value matches no case, so that sibling is skipped.
                    switch (leveling?.LevelingPosition)
                    {
                        case SamplingPositionLocation.Center:
                            levelingCenter = leveling.SamplingPoint;
                            break;
                        case SamplingPositionLocation.Left:
                            levelingLeft = leveling.SamplingPoint;
                            break;
                        case SamplingPositionLocation.Right:
                            levelingRight = leveling.SamplingPoint;
                            break;
                    }

                    orchestration = orchestration.PreviousSibling;
                }

                if (levelingLeft == null || levelingRight == null || levelingCenter == null)
                {
                    Log.Info($@"Did not find 3 measurements levelingLeft={levelingLeft}, levelingRight={levelingRight
                        }, levelingCenter={levelingCenter}");
                    Status = Components.OrchestratalStatus.Faulted;
                    return;
                }

                // The samples are saved in the order center, left, right, whatever order they were
                // found in.
                StageLevelMeasurements.Save(new List<CALBETOR.Core.Geometry.Point3d>(3)
                    { levelingCenter, levelingLeft, levelingRight });
            }
            catch
            {
                // Exceptions are swallowed without raising the base exception hook, so a failure
                // here shows only through Status.
                Status = Components.OrchestratalStatus.Faulted;
                return;
            }

            Status = Components.OrchestratalStatus.Finished;
        }
    }
}

/*
 * Abstract base for orchestrations that need the robot provider. Its validation adds print-state
 * checks built from the robot to the base checks, and it offers a test that the bays required
 * empty for the ambient dual tip hold nothing.
 */
using System.Collections.Generic;
using System.Linq;
using BioAssemblyBot.Core.Provider;

namespace BioAssemblyBot.Core.Orchestration.Components
{
    public abstract class PrintStateOrchestration : Orchestration
    {
        private readonly IRobotProvider _robot;
        
        protected PrintStateOrchestration(IRobotProvider robot, string name)
        {
            Name = name;
            _robot = robot;
        }
        
        public IRobotProvider Robot => _robot;

        public override bool Validate(out List<string> failReasons)
        {
            // Both checks run before their results are joined, so the reasons from each land in
            // the one list.
            var validInstrument = base.Validate(out failReasons);
            var validOrchestration = ValidatePrintStateOrchestration(ref failReasons);
            return validInstrument && validOrchestration;
        }
        
        protected bool Validate()
        {
            return Validate(out _);
        }
        
        /// <summary>
        /// Every critical-failure validation whose fault holds makes the result invalid; conditional operators still
        /// fail, but they add no reasons and log nothing.
        /// </summary>
        private bool ValidatePrintStateOrchestration(ref List<string> failReasons)
        {
            var validations =
                OrchestrationValidation.CreatePrintStateOrchestrationValidations(Robot);
            var isValid = true;

            foreach (var validation in
                validations.Where(v => v.Type.HasFlag(ValidationType.CriticalFailure) && v.ValidationMethod()))
            {
                isValid = false;
                if (IsConditionalOperator)
                {
                    continue;
                }
                Log.Warn($"{Name} FAILED | {validation.LogMessage}");
                failReasons.Add(validation.UserFriendlyMessage);
            }

            return isValid;
        }

        /// <summary>
        /// True when the current tool is not the ambient dual tip, including when there is no tool.
        /// Otherwise it is true only if no bay listed as required empty holds anything; with
        /// indices 0 and 1, a filled bay 1 gives false.
        /// </summary>
        protected bool BaysAreClearForDualTip()
        {
            if (!(Robot.Robot.CurrentTool(true)?.ToolType ==
                  BioAssemblyBot.Core.Physical.ToolType.AmbientDualTip))
            {
                return true;
            }

            var requiredEmptyBaysIndices =
                ReadOnlyCalibration.AmbientDualTip.RequiredEmptyBayIndices;
            return !Robot.Robot.PhysicalProvider.StorageBays.Any(b => requiredEmptyBaysIndices.Contains(b.Index) &&
                                                                      !b.IsEmpty());
        }
    }
}

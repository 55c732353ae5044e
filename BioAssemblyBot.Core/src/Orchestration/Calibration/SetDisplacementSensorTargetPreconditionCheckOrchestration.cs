/*
 * Performs no robot action. Its purpose is the set of requirement checks it carries, run just
 * before the displacement target step. Execute marks it Finished at once, so the checks in
 * Requirements are all it adds: both providers must be set, the current tool must be Ambient,
 * calibration must be loaded with the tool sensor enabled, and neither emergency stop nor safety
 * may be on.
 */
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Provider;
using System.Collections.Generic;

namespace BioAssemblyBot.Core.Orchestration.Calibration
{
    /// <summary>
    /// Orchestration to check preconditions for SetDisplacementSensorTarget. This orchestration should be
    /// invoked immediately before SetDisplacementSensorTargetOrchestration.
    /// </summary>
    public sealed class SetDisplacementSensorTargetPreconditionCheckOrchestration : Components.Orchestration
    {
        private readonly IPhysicalProvider _physicalProvider;
        private readonly IRobotProvider _robot;

        /// <summary>
        /// Constructor for SetDisplacementSensorTargetPreconditionCheckOrchestration
        /// </summary>
        public SetDisplacementSensorTargetPreconditionCheckOrchestration(IPhysicalProvider physicalProvider,
            IRobotProvider robot) : base("Displacement sensor target precondition check", 10)
        {
            _physicalProvider = physicalProvider;
            _robot = robot;

            var validations = new List<OrchestrationValidation>
            {
                new OrchestrationValidation(() => _physicalProvider != null, "Physical provider must be set"),
                new OrchestrationValidation(() => _robot != null, "Robot must be set"),
                new OrchestrationValidation(() => _physicalProvider.Robot.HasTool(),
                    "The stage camera tool must be selected"),
                new OrchestrationValidation(
                    () => _physicalProvider.Robot.CurrentTool() != null &&
                          _physicalProvider.Robot.CurrentTool().ToolType == ToolType.Ambient,
                    "The stage camera tool must be Ambient"),
                new OrchestrationValidation(() => ReadOnlyCalibration != null, "Calibration must be loaded"),
                new OrchestrationValidation(() => ReadOnlyCalibration.ToolSensor.Enabled,
                    "Tool sensor must be enabled"),
                new OrchestrationValidation(() => !_robot.IsEmergencyStopped, "Emergency stop must be off"),
                new OrchestrationValidation(() => !_robot.IsSafetyOn, "Safety must be off")
            };
            Requirements = validations.AsReadOnly();
        }

        /// <inheritdoc />
        public override void Execute()
        {
            // Finished is set unconditionally, and none of the requirement checks are run again
            // here.
            Status = OrchestratalStatus.Finished;
        }
    }
}

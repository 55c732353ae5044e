/*
 * Reads a temperature tool holder's average temperature once and reports it. Execute copies the
 * holder's AverageTemperature into the public AverageTemperature field. It then raises an update
 * event that pairs the reading with the current tool type, the position flag and the local time,
 * and logs it. On any exception it logs, raises an orchestration exception event and ends Faulted
 * instead of Finished. The base constructor registers it as a background-priority step, and its
 * single requirement rejects a null holder.
 */
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Temperature;

using log4net;

using System;
using System.Collections.Generic;
using System.Reflection;

namespace BioAssemblyBot.Core.Orchestration.Temperature
{
    public sealed class GetTemperatureToolHolderAverageOrchestration : Components.Orchestration
    {
        private readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly TemperatureToolHolder temperatureToolHolder;
        private readonly bool onRobotArm;

        /// <summary>
        /// Null until Execute runs, and also null afterwards when the holder itself reports no
        /// average; callers read it once the orchestration has finished.
        /// </summary>
        public float? AverageTemperature;

        public GetTemperatureToolHolderAverageOrchestration(
            TemperatureToolHolder temperatureToolHolder,
            bool onRobotArm
        ) : base(
            "Get Temperature Average Orchestration",
            10,
            false,
            null,
            OrchestratalPriorityLevel.Background,
            false
        )
        {
            this.temperatureToolHolder = temperatureToolHolder;
            this.onRobotArm = onRobotArm;

            List<OrchestrationValidation> requirements = new List<OrchestrationValidation>()
            {
                new OrchestrationValidation(IsNotNull, "Cannot get temperature with a null temperature tool holder")
            };

            Requirements = requirements.AsReadOnly();
        }

        public override void Execute()
        {
            Status = OrchestratalStatus.Executing;

            try
            {
                AverageTemperature = temperatureToolHolder.AverageTemperature;
                // If CurrentTool() returns null, the dereference throws into the catch below and
                // the orchestration faults, although AverageTemperature has already been stored.
                TemperatureBiasEventArgs eventArgs = new TemperatureBiasEventArgs(temperatureToolHolder.CurrentTool().ToolType, onRobotArm, DateTime.Now, AverageTemperature);
                FireOnUpdate(eventArgs);

                // The position flag only changes this log label and the event field; the same
                // reading is taken either way.
                string positionName = onRobotArm ? "On Robot Arm" : "On Gantry";
                log.Info($"Temperature: {eventArgs.Temperature}; Tool Type: {eventArgs.ToolType}; Position: {positionName}");
            }
            catch (Exception e)
            {
                log.Error("Exception Thrown - " + e);
                FireOnExceptionThrown(new OrchestrationException(this, "Exception Thrown - " + e.Message));

                Status = OrchestratalStatus.Faulted;
                return;
            }


            Status = OrchestratalStatus.Finished;
        }
        private bool IsNotNull()
        {
            return temperatureToolHolder != null;
        }
    }
}

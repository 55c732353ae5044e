/*
 * Builds a tissue gripper pump orchestration from a robot, an event sender, an operation and a
 * duty cycle, and returns it wrapped in an orchestration token.
 */
using CALBETOR.Core;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Orchestration.TissueAssembly;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Physical.ModularStage.Insert;
using BioAssemblyBot.Core.Provider;
using BioAssemblyBot.Core.Temperature;
using Newtonsoft.Json.Linq;
using System.Runtime.Serialization.Json;
using Vectors = CALBETOR.Core.Geometry;

namespace BioAssemblyBot.Core.Orchestration
{
    public sealed partial class OrchestrationFactory
    {
        #region Tissue Gripper Pump
        /// <summary>
        /// No argument is checked here, and the duty cycle is handed on exactly as given.
        /// </summary>
        public static Components.OrchestratalToken CreateTissueGripperPumpOrchestration(
            IRobotProvider robot,
            IEventSender eventSender,
            TissueGripperPumpOperation operation,
            double dutyCycle)
        {
            // A new orchestration and token are made on each call.
            return new OrchestratalToken(new TissueGripperPumpOrchestration(robot, eventSender, operation, dutyCycle));
        }
        #endregion
    }
}

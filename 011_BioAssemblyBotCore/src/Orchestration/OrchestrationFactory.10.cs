using CALBETOR.Core;
using BioAssemblyBot.Core.Commands;
using BioAssemblyBot.Core.Exceptions;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Orchestration.Core;
using BioAssemblyBot.Core.Orchestration.Fluid;
using BioAssemblyBot.Core.Orchestration.PickAndPlace.CameraAutomation;
using BioAssemblyBot.Core.Orchestration.PickAndPlace.ChainOfCustody;
using BioAssemblyBot.Core.Orchestration.PickAndPlace.CommonOperations;
using BioAssemblyBot.Core.Orchestration.PickAndPlace.CommonOperations.DualPosition;
using BioAssemblyBot.Core.Orchestration.PickAndPlace.CommonOperations.SingleTool;
using BioAssemblyBot.Core.Orchestration.PickAndPlace.ContainerSwap;
using BioAssemblyBot.Core.Orchestration.PickAndPlace.ContinuousPick;
using BioAssemblyBot.Core.Orchestration.PickAndPlace.CyclicalPlate;
using BioAssemblyBot.Core.Orchestration.PickAndPlace.FixedPlateProcess;
using BioAssemblyBot.Core.Orchestration.PickAndPlace.Incubator;
using BioAssemblyBot.Core.Orchestration.PickAndPlace.LidSwap;
using BioAssemblyBot.Core.Orchestration.PickAndPlace.ModuleWarmer;
using BioAssemblyBot.Core.Orchestration.PickAndPlace.Moves;
using BioAssemblyBot.Core.Orchestration.PickAndPlace.OT2Control;
using BioAssemblyBot.Core.Orchestration.PickAndPlace.YFlip;
using BioAssemblyBot.Core.Orchestration.Scan.Asm200Microscope;
using BioAssemblyBot.Core.Orchestration.Scan.ASMIntegration;
using BioAssemblyBot.Core.Orchestration.TissueAssembly;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Physical.ModularStage.Insert;
using BioAssemblyBot.Core.Policy;
using BioAssemblyBot.Core.Provider;
using BioAssemblyBot.Core.Scripts;
using BioAssemblyBot.Core.Services.DropDetect;
using BioAssemblyBot.Core.Services.RunSupervision;
using BioAssemblyBot.Core.Temperature;
using BioAssemblyBot.Nmad;
using Newtonsoft.Json.Linq;
using System.Runtime.Serialization.Json;
using Vectors = CALBETOR.Core.Geometry;
using static BioAssemblyBot.Nmad.NmadIntegration;

namespace BioAssemblyBot.Core.Orchestration
{
    public sealed partial class OrchestrationFactory
    {
        #region Tissue Gripper Pump
        /// <summary>
        /// Factory entry for a tissue gripper pump run; the caller picks the pump operation and its
        /// duty cycle. The method adds no range check of its own, so any limits on dutyCycle, and
        /// any rejection of a null robot or event sender, come only from the orchestration's
        /// constructor.
        /// </summary>
        public static Components.OrchestratalToken CreateTissueGripperPumpOrchestration(
            IRobotProvider robot,
            IEventSender eventSender,
            TissueGripperPumpOperation operation,
            double dutyCycle)
        {
            // The orchestration is wrapped in a fresh token on every call, so each run gets its
            // own cancellable handle; no token or orchestration is cached or shared between calls
            // to this factory.
            return new OrchestratalToken(new TissueGripperPumpOrchestration(robot, eventSender, operation, dutyCycle));
        }
        #endregion
    }
}

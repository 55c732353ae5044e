using BioAssemblyBot.Core.BioStorageBotController;
using BioAssemblyBot.Core.GantryController;
using BioAssemblyBot.Core.ImagerController;
using BioAssemblyBot.Core.IncubatorController;
using BioAssemblyBot.Core.MicroscopeController;
using BioAssemblyBot.Core.Orchestration.Interfaces;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Pipette;
using BioAssemblyBot.Core.Provider;

namespace BioAssemblyBot.Core.Orchestration
{
    public sealed partial class OrchestrationFactory
    {
        /// <summary>
        /// The tool pick-up the path orchestrations (pick and place, pipette, single cell) put in
        /// front of their path: the tool selection the factory holds as
        /// <see cref="CreateSelectToolOrchestration"/> (null when the tool is already mounted).
        /// </summary>
        private static IOrchestration CreateInitialToolPickUpOrchestrationIfRequired(
            ToolType toolType,
            IRobotProvider robot,
            IPhysicalProvider physical,
            IBioStorageBotController bioStorageBotController,
            IGantryController gantryController,
            IImagerController imagerController,
            IIncubatorController incubatorController,
            IMicroscopeController microscopeController,
            IPipetteController pipette8ChannelController,
            IEventSender eventSender,
            out StorageBay initialStorageBay)
        {
            return CreateSelectToolOrchestration(toolType, robot, physical, bioStorageBotController, gantryController, imagerController,
                incubatorController, microscopeController, pipette8ChannelController, eventSender, out initialStorageBay);
        }
    }
}

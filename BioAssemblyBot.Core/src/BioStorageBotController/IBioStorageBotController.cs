/*
 * Declares a named storage bot and a controller exposing an identifier, a BioStorageBot list, a
 * check on whether a shuttle bay may move, and boolean stop queries for movements and workflows.
 */
using System.Collections.Generic;

namespace BioAssemblyBot.Core.BioStorageBotController
{
    public interface IBioStorageBot
    {
        string Name { get; }
    }

    public interface IBioStorageBotController
    {
        string Guid { get; }
        List<BioStorageBot> BioStorageBots { get; }

        bool CanMoveBioStorageBotGantryShuttleBay(string bioStorageBotName);

        bool ShouldStopLinkGantryMovement();

        bool ShouldStopPickAndPlaceWorkflow();

        bool ShouldStopMoveToHome();

        bool ShouldStopImagerDoorMovement();

        bool ShouldStopBioStorageBotGantryMovement();
    }
}

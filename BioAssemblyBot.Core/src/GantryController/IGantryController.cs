/*
 * Contract for coordinating gantries and their shuttle bays, each addressed by a name string. It
 * moves a shuttle bay between extended and retracted positions and reports success, queries bay
 * state as text, and checks whether a bay can move. Several checks answer whether link,
 * pick-and-place, home, imager door or storage gantry motion should stop. It also gives crossover
 * points per gantry, tool type and point type, and blocks until a named gantry stops.
 */
using CALBETOR.Core.Geometry;
using BioAssemblyBot.Core.Physical;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BioAssemblyBot.Core.GantryController
{
    public interface IGantryController
    {
        string Guid { get; }

        int ShuttleMovementTimeoutSeconds { get; set; }

        List<Gantry> Gantries { get; }

        Task<bool> MoveGantryShuttleBay(string gantryShuttleBayName, IngressEgressPosition position);

        Task<string> GetGantryState(string gantryShuttleBayName);

        bool CanMoveGantryShuttleBay(string gantryShuttleBayName);

        bool ShouldStopLinkGantryMovement();

        bool ShouldStopPickAndPlaceWorkflow();

        bool ShouldStopMoveToHome();

        bool ShouldStopImagerDoorMovement();

        bool ShouldStopBioStorageBotGantryMovement();

        SixAxisPoint CrossoverPoint(string gantryName, ToolType toolType, CrossoverPointType pointTypeRequested);

        void WaitForGantryToStopMoving(string gantryIdentifier);
    }
}

/*
 * Manages the imager list: reports which imager the robot is in, answers stop checks for gantry,
 * pick-and-place, homing and door motion, opens and closes doors by friendly identifier, and gives
 * a six-axis entry point per imager, tool and entry type.
 */
using CALBETOR.Core.Geometry;
using BioAssemblyBot.Core.Physical;
using System.Collections.Generic;

namespace BioAssemblyBot.Core.ImagerController
{
    public interface IImagerController
    {
        string Guid { get; }

        List<Imager> Imagers { get; }

        string GetImagerRobotIsIn();

        bool CanMoveImagerDoor(string imagerName);

        bool ShouldStopLinkGantryMovement();

        bool ShouldStopPickAndPlaceWorkflow();

        bool ShouldStopMoveToHome();

        bool ShouldStopBioStorageBotGantryMovement();

        bool ShouldStopImagerDoorMovement(Imager imager);

        bool OpenDoor(string friendlyIdentifier);

        bool CloseDoor(string friendlyIdentifier);

        SixAxisPoint EntryPoint(string imagerName, ToolType toolType, EntryPointType entryPointTypeRequested);
    }
}

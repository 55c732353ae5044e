/*
 * Holds the incubator list, reports which incubator the robot is in, and answers whether
 * pick-and-place, homing or door motion should stop.
 */
using System;
using System.Collections.Generic;

namespace BioAssemblyBot.Core.IncubatorController
{
    public interface IIncubatorController
    {
        string Guid { get; }

        List<Incubator> Incubators { get; }

        string GetIncubatorRobotIsIn();

        bool ShouldStopPickAndPlaceWorkflow();

        bool ShouldStopMoveToHome();

        bool ShouldStopIncubatorDoorMovement(Incubator incubator);
    }
}

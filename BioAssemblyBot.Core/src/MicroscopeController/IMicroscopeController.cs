/*
 * Holds the microscope list, reports which microscope the robot is in, and answers whether
 * pick-and-place, homing or door motion should stop.
 */
using System;
using System.Collections.Generic;

namespace BioAssemblyBot.Core.MicroscopeController
{
    public interface IMicroscopeController
    {
        string Guid { get; }

        List<Microscope> Microscopes { get; }

        string GetMicroscopeRobotIsIn();

        bool ShouldStopPickAndPlaceWorkflow();

        bool ShouldStopMoveToHome();

        bool ShouldStopMicroscopeDoorMovement(Microscope microscope);
    }
}

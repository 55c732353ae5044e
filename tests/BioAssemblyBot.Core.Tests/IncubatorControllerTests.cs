/*
 * Checks zone lookup and door interlocks of IncubatorController, MicroscopeController and
 * BioStorageBotControllerClient from a fake robot position. Robot() builds one 100 mm cube zone at
 * the origin, tagged INC_1 and MIC_1. It returns that same list for the Incubator, Microscope and
 * BioStorageBot members. The controllers see position and zones only through the Fake<T> proxies.
 */
using System;
using System.Collections.Generic;
using BioAssemblyBot.Core.BioStorageBotController;
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.IncubatorController;
using BioAssemblyBot.Core.MicroscopeController;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Provider;
using CALBETOR.Core.Geometry;
using Xunit;

namespace BioAssemblyBot.Core.Tests
{
    /// <summary>Zone interlocks of the incubator, microscope and BioStorageBot controllers from the robot position and tool.</summary>
    public sealed class IncubatorControllerTests
    {
        /// <summary>
        /// The stops flag fills all seven boolean arguments. The last two strings carry the
        /// incubator and microscope identifiers.
        /// </summary>
        private static BehaviorBound Zone(string incubator, string microscope, bool stops) =>
            new BehaviorBound(ToolType.MechanicalPickAndPlace, new CalibrationBoundary(new Point3d(0, 0, 0), new Point3d(100, 100, 100)),
                new List<CrossoverPoint>(), new List<EntryPoint>(), stops, stops, stops, stops, stops, stops, stops, null, incubator, microscope);

        private static (IRobotProvider, IPhysicalProvider) Robot(Point3d position, bool stops)
        {
            var robot = new Fake<IRobotProvider>(new Dictionary<string, object> { ["Position"] = position, ["Robot"] = new Robot() }).Object;
            var zones = new List<BehaviorBound> { Zone("INC_1", "MIC_1", stops) };
            var physical = new Fake<IPhysicalProvider>(new Dictionary<string, object>
            {
                ["Incubator"] = zones, ["Microscope"] = zones, ["BioStorageBot"] = zones,
            }).Object;
            return (robot, physical);
        }

        [Fact]
        public void RobotInsideAZoneIsFoundThereAndDoorsMoveOnlyForKnownUnits()
        {
            // The point (50, 50, 50) lies inside the cube from (0, 0, 0) to (100, 100, 100).
            var (robot, physical) = Robot(new Point3d(50, 50, 50), stops: true);
            var incubators = new IncubatorController.IncubatorController(Guid.NewGuid().ToString(),
                new List<Calibration.Incubator> { new Calibration.Incubator { FriendlyName = "Incubator", CALBETORIdentifier = "INC_1" } }, robot, physical);
            var microscopes = new MicroscopeController.MicroscopeController(Guid.NewGuid().ToString(),
                new List<Calibration.Microscope> { new Calibration.Microscope { FriendlyName = "Microscope", CALBETORIdentifier = "MIC_1" } }, robot, physical);
            var storage = new BioStorageBotControllerClient(Guid.NewGuid().ToString(), robot, physical);

            Assert.Equal("INC_1", incubators.GetIncubatorRobotIsIn());
            Assert.Equal("MIC_1", microscopes.GetMicroscopeRobotIsIn());
            // The robot holds no tool, so no zone stops it even inside.
            Assert.True(incubators.CanMoveIncubatorDoor("INC_1"));
            Assert.True(microscopes.CanMoveMicroscopeDoor("MIC_1"));
            Assert.False(incubators.ShouldStopPickAndPlaceWorkflow());
            // The name "BioStorageBot" is accepted, while "Other" is refused just below.
            Assert.True(storage.CanMoveBioStorageBotGantryShuttleBay("BioStorageBot"));
            // INC_9 is in neither the calibration nor any zone, so its door may not move.
            Assert.False(incubators.CanMoveIncubatorDoor("INC_9"));
            Assert.False(storage.CanMoveBioStorageBotGantryShuttleBay("Other"));
        }

        [Fact]
        public void RobotOutsideEveryZoneIsInNone()
        {
            // X 500 is outside the 0–100 cube, and the incubator list is empty, so the lookup
            // returns null.
            var (robot, physical) = Robot(new Point3d(500, 0, 0), stops: true);
            var incubators = new IncubatorController.IncubatorController(Guid.NewGuid().ToString(), new List<Calibration.Incubator>(), robot, physical);
            Assert.Null(incubators.GetIncubatorRobotIsIn());
        }
    }
}

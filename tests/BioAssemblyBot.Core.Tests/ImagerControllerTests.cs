/*
 * Tests ImagerControllerClient and ImagerController.Imager against an ImagerStandIn that serves
 * IMAGER_1. The fake robot sits at (5, 5, 5), inside a single imager zone from (0, 0, 0) to (10,
 * 10, 10) tagged IMAGER_1. The client therefore finds the robot in that imager. Door calls are
 * checked against the service's door state, and unknown names give false.
 */
using System;
using System.Collections.Generic;
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.ImagerController;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Provider;
using CALBETOR.Core.Geometry;
using ServiceStandIns;
using Xunit;

namespace BioAssemblyBot.Core.Tests
{
    /// <summary>Imager door open/close through the imager controller and the imager service stand-in.</summary>
    public sealed class ImagerControllerTests : IDisposable
    {
        private readonly ImagerStandIn _service = new ImagerStandIn(0, new[] { "IMAGER_1" });

        public void Dispose() => _service.Dispose();

        [Fact]
        public void DoorOpensAndClosesForKnownImagersOnly()
        {
            // The IMAGER_1 argument ties this zone to the imager that the lookup reports.
            var zone = new BehaviorBound(ToolType.MechanicalPickAndPlace, new CalibrationBoundary(new Point3d(0, 0, 0), new Point3d(10, 10, 10)),
                new List<CrossoverPoint>(), new List<EntryPoint>(), false, false, false, false, true, false, false, "IMAGER_1", null, null);
            var robot = new Fake<IRobotProvider>(new Dictionary<string, object> { ["Position"] = new Point3d(5, 5, 5), ["Robot"] = new Robot() }).Object;
            var physical = new Fake<IPhysicalProvider>(new Dictionary<string, object> { ["Imager"] = new List<BehaviorBound> { zone } }).Object;
            // The calibration list maps a friendly name to the IMAGER_1 identifier the service
            // knows.
            var imagers = new ImagerControllerClient(Guid.NewGuid().ToString(), "127.0.0.1", _service.Port.ToString(),
                new List<Calibration.Imager> { new Calibration.Imager { FriendlyName = "Incubator imager", CALBETORIdentifier = "IMAGER_1" } }, robot, physical);

            Assert.Equal("IMAGER_1", imagers.GetImagerRobotIsIn());
            Assert.True(imagers.CanMoveImagerDoor("IMAGER_1"));
            Assert.True(imagers.OpenDoor("IMAGER_1"));
            Assert.True(_service["IMAGER_1"].DoorOpen);
            Assert.True(imagers.CloseDoor("IMAGER_1"));
            Assert.False(_service["IMAGER_1"].DoorOpen);
            // IMAGER_9 is neither in the calibration nor served, so the open returns false.
            Assert.False(imagers.OpenDoor("IMAGER_9"));
        }

        [Fact]
        public void ImagerTheServiceDoesNotKnowReportsFailure()
        {
            // Talks to the /imager GraphQL endpoint directly, bypassing the controller client and
            // its calibration list.
            var client = new GraphQL.Client.Http.GraphQLHttpClient($"http://127.0.0.1:{_service.Port}/imager", new GraphQL.Client.Serializer.Newtonsoft.NewtonsoftJsonSerializer());
            // The service does not know IMAGER_9, so the door call reports false rather than
            // throwing.
            Assert.False(new ImagerController.Imager("Other", "IMAGER_9").OpenDoor(client));
        }
    }
}

using System;
using BioAssemblyBot.Core.ImagerController;
using GraphQL.Client.Http;
using GraphQL.Client.Serializer.Newtonsoft;
using ServiceStandIns;
using Xunit;

namespace BioAssemblyBot.Core.Tests
{
    /// <summary>Imager door open/close against the imager service stand-in.</summary>
    public sealed class ImagerControllerTests : IDisposable
    {
        private readonly ImagerStandIn _service = new ImagerStandIn(0, new[] { "IMAGER_1" });

        public void Dispose() => _service.Dispose();

        [Fact]
        public void DoorOpensAndClosesAfterInitializing()
        {
            var client = new GraphQLHttpClient($"http://127.0.0.1:{_service.Port}/imager", new NewtonsoftJsonSerializer());
            var imager = new Imager("Incubator imager", "IMAGER_1");
            Assert.True(imager.OpenDoor(client));
            Assert.True(_service["IMAGER_1"].DoorOpen);
            Assert.True(imager.CloseDoor(client));
            Assert.False(_service["IMAGER_1"].DoorOpen);
            Assert.False(new Imager("Other", "IMAGER_9").OpenDoor(client));
        }
    }
}

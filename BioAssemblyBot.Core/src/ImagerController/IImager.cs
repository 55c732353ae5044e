/*
 * An imager with two identifiers whose door commands go through a caller-supplied GraphQL HTTP
 * client.
 */
using GraphQL.Client.Http;
using Newtonsoft.Json.Linq;

namespace BioAssemblyBot.Core.ImagerController
{
    public interface IImager
    {
        string FriendlyName { get; set; }

        string CALBETORIdentifier { get; set; }

        bool OpenDoor(GraphQLHttpClient Client);

        bool CloseDoor(GraphQLHttpClient Client);
    }
}

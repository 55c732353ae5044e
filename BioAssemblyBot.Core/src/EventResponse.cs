/*
 * Data-contract message pairing an id with response text; both properties are serialized as data
 * members.
 */
using System;
using System.Runtime.Serialization;

namespace BioAssemblyBot.Core
{
    [DataContract]
    public class EventResponse
    {
        public EventResponse()
        {
        }
        [DataMember]
        public Guid Id { get; set; }
        [DataMember]
        public string Response { get; set; }
    }
}

/*
 * Names one microscope by a display name and a CALBETORIdentifier; MicroscopeController matches
 * lookups and bounds on the identifier, not on FriendlyName. It is marked both Serializable and a
 * data contract.
 */
using System;
using System.Runtime.Serialization;
using log4net;

namespace BioAssemblyBot.Core.MicroscopeController
{
    [Serializable]
    [DataContract]
    public class Microscope : IMicroscope
    {
        private static readonly ILog _log =
            LogManager.GetLogger(typeof(Microscope));

        public Microscope(string friendlyName, string calbetorIdentifier)
        {
            FriendlyName = friendlyName;
            CALBETORIdentifier = calbetorIdentifier;
        }

        [DataMember]
        public string FriendlyName { get; set; }

        [DataMember]
        public string CALBETORIdentifier { get; set; }

    }
}

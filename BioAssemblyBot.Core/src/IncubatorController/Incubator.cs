using System.Runtime.Serialization;

namespace BioAssemblyBot.Core.IncubatorController
{
    /// <summary>
    /// Serializable record that pairs an incubator's display name with its instrument identifier.
    /// </summary>
    [DataContract]
    [System.Serializable]
    public class Incubator : IIncubator
    {
        /// <summary>
        /// Both values are stored as given, with no validation.
        /// </summary>
        public Incubator(string friendlyName, string calbetorIdentifier)
        {
            FriendlyName = friendlyName;
            CALBETORIdentifier = calbetorIdentifier;
        }

        private static readonly log4net.ILog _log = log4net.LogManager.GetLogger(typeof(Incubator));

        /// <summary>
        /// Gets or sets the FriendlyName, which is typically identical to the CALBETORIdentifier. 
        /// </summary>
        [DataMember]
        public string FriendlyName { get; set; }

        /// <summary>
        /// Gets or sets the incubator identifier paired with the instrument. 
        /// </summary>
        [DataMember]
        public string CALBETORIdentifier { get; set; }
    }
}

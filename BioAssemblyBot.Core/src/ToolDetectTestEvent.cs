using System.Runtime.Serialization;

namespace BioAssemblyBot.Core
{
    /// <summary>
    /// A data contract that carries a tool detection test status with text describing it.
    /// </summary>
    [DataContract]
    public class ToolDetectTestEvent
    {
        #region Constructors
        // Creates the default tool detect test event object. Reason for separate constructor: Allows settings to be deserialized without argument errors
        public ToolDetectTestEvent() { }

        public ToolDetectTestEvent(ToolDetectTestStatus status, string description)
        {
            this.Status = status;
            this.Description = description;
        }

        #endregion  // Constructors

        #region Public properties
        /// <summary>
        /// Only members marked DataMember are serialized by the DataContractSerializer.
        /// </summary>
        [DataMember]
        public ToolDetectTestStatus Status { get; set; }
        [DataMember]
        public string Description { get; set; }

        #endregion  // Public properties
    }
}

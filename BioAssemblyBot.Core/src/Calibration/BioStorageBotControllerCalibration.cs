using System;
using System.Collections.Generic;
using System.Xml.Serialization;

#pragma warning disable CS1570 // XML comment has badly formed XML
namespace BioAssemblyBot.Core.Calibration
{
    /// <summary>
    /// Represents properties used to configure the BioStorageBotController for supporting services.
    /// </summary>
    [Serializable()]
    public sealed class BioStorageBotControllerCalibration
    {
        /// <summary>
        /// The anchor GUID assigned to this abstraction to identify the calibration for wiring requests
        /// to the correct provider.
        /// </summary>
        [XmlAttribute()]
        public string Guid { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this BioStorageBotController is enabled.
        /// </summary>
        [XmlAttribute()]
        public bool IsEnabled { get; set; }

        /// <summary>
        /// Gets or sets the bounding boxes defining LINK support services components that stop LINK physical behaviors
        /// </summary>
        public List<BehaviorBoundCalibration> BehaviorBounds { get; set; } = new List<BehaviorBoundCalibration>();
    }
}

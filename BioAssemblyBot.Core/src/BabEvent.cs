/*
 * Describes a serializable event with a description, a severity, a timestamp, an identifier and
 * optional response labels.
 */
using System;
using System.Runtime.Serialization;

namespace BioAssemblyBot.Core {
    [DataContract]
    public class BabEvent {
        /// <summary>
        /// Each instance built this way gets a new Guid. A null timeStamp falls back to local
        /// DateTime.Now, and Responses stays null.
        /// </summary>
        public BabEvent(string description, SeverityLevel level = SeverityLevel.Normal, DateTime? timeStamp = null) {
            Id = Guid.NewGuid();
            Description = description;
            EventSeverity = level;
            TimeStamp = timeStamp ?? DateTime.Now;
        }

        /// <summary>
        /// Leaves every property at its default: Id is Guid.Empty and TimeStamp is DateTime's
        /// default.
        /// </summary>
        public BabEvent() { }

        [DataMember] public DateTime TimeStamp { get; set; }
        [DataMember] public string Description { get; set; }
        [DataMember] public SeverityLevel EventSeverity { get; set; }
        [DataMember] public Guid Id { get; set; }
        [DataMember] public string[] Responses { get; set; }

        [DataContract]
        public enum SeverityLevel {
            [EnumMember] Normal,
            [EnumMember] Anomaly,
            [EnumMember] Error
        }
    }
}

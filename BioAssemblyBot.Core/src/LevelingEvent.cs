/*
 * Serializable record of one leveling measurement: its status, a displacement and the 2D point
 * where it was taken. All three are data members, set either through the constructor or one by
 * one.
 */
using System.Drawing;
using System.Runtime.Serialization;

namespace BioAssemblyBot.Core
{
    [DataContract]
    public class LevelingEvent
    {
        public LevelingEvent()
        {
        }

        public LevelingEvent(LevelingStatus status, double displacement, PointF position)
        {
            Status = status;
            Displacement = displacement;
            Position = position;
        }

        #region Properties

        [DataMember]
        public LevelingStatus Status { get; set; }

        [DataMember]
        public double Displacement { get; set; }

        [DataMember]
        public PointF Position { get; set; }

        #endregion Properties
    }
}

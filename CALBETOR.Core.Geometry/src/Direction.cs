using System.Runtime.Serialization;

namespace CALBETOR.Core.Geometry
{
    /// <summary>
    /// Represents all of the faces of a Slope
    /// </summary>
    [DataContract]
    public enum Direction
    {
        [EnumMember]
        Left,
        [EnumMember]
        Right,
        [EnumMember]
        Front,
        [EnumMember]
        Back,
        [EnumMember]
        Up,
        [EnumMember]
        Down,
    }
}

/*
 * Holds one tool type's light head measuring settings: two distances, two six-axis positions, and
 * per-lens Z offsets kept in a small serializable struct array.
 */
namespace BioAssemblyBot.Core.Calibration.LightHead
{
    using CALBETOR.Core.Geometry;

    using BioAssemblyBot.Core.Physical;

    using log4net;

    using System;
    using System.Linq;
    using System.Xml.Serialization;

    [Serializable]
    public class LightHeadPosition
    {
        public LightHeadPosition()
        {
            this.LightSensorOffsets = new LightSensorOffset[] { };
        }

        [XmlAttribute]
        public ToolType ToolType { get; set; }

        [XmlAttribute]
        public double DistanceOutside { get; set; }

        [XmlAttribute]
        public double DistanceAboveToStart { get; set; }

        public SixAxisPoint TipDetectEntryPosition { get; set; }

        public SixAxisPoint SensorTriggerPosition { get; set; }

        public LightSensorOffset[] LightSensorOffsets { get; set; }

        /// <summary>
        /// Matches the lens diameter by exact float equality. Because the element is a struct, a
        /// failed match yields a zeroed offset that still comes back as a non-null value; null is
        /// returned only when the array itself is null.
        /// </summary>
        public LightSensorOffset? GetFirstLightSensorOffset(float focusingLensDiameter)
        {
            return this.LightSensorOffsets?.FirstOrDefault(offset => offset.FocusingLensDiameter == focusingLensDiameter);
        }
    }

    [Serializable]
    public struct LightSensorOffset
    {
        [XmlAttribute]
        public float FocusingLensDiameter { get; set; }

        [XmlAttribute]
        public float WorkingDistanceZOffset { get; set; }
    }
}

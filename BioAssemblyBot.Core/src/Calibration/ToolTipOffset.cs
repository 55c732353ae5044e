/*
 * Pairs a tool type with two six-axis points, for the X and Y axes, in plain settable properties.
 * The parameterless constructor lets XmlSerializer create it, and the tool type is written as an
 * attribute.
 */
using BioAssemblyBot.Core.Physical;
using System.Xml.Serialization;
using CALBETOR.Core.Geometry;

namespace BioAssemblyBot.Core.Calibration
{
    public class ToolTipOffset
    {
        private ToolType _mToolType;
        private SixAxisPoint _mXAxis;
        private SixAxisPoint _mYAxis;

        public ToolTipOffset()
        {
        }

        [XmlAttribute]
        public ToolType ToolType
        {
            get => _mToolType;
            set => _mToolType = value;
        }

        public SixAxisPoint XAxis
        {
            get => _mXAxis;
            set => _mXAxis = value;
        }

        public SixAxisPoint YAxis
        {
            get => _mYAxis;
            set => _mYAxis = value;
        }
    }
}

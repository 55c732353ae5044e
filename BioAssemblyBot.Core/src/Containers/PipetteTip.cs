/*
 * Names a pipette tip and holds its tool offset, which starts at the origin; PipetteTipData loads
 * and saves lists of these as JSON.
 */
using CALBETOR.Core.Geometry;

namespace BioAssemblyBot.Core.Containers
{
    public sealed class PipetteTip
    {
        private string _name = string.Empty;
        private Point3d _toolOffset = new Point3d(0, 0, 0);

        public PipetteTip()
        { }

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public Point3d ToolOffset
        {
            get { return _toolOffset; }
            set { _toolOffset = value; }
        }
    }
}

/*
 * Pairs a well label with a six-axis point for that well. Both start null until set, since the
 * fields have no initializers and the constructor is empty.
 */
using CALBETOR.Core.Geometry;

namespace BioAssemblyBot.Core.Containers
{
    public sealed class MicroplateWellPlacement
    {
        #region Constructors

        public MicroplateWellPlacement()
        { }

        #endregion

        #region Properties

        public string Label
        {
            get { return this._label; }
            set { this._label = value; }
        }

        public SixAxisPoint Placement
        {
            get { return this._placement; }
            set { this._placement = value; }
        }

        #endregion

        #region Fields

        private string _label;
        private SixAxisPoint _placement;

        #endregion
    }
}

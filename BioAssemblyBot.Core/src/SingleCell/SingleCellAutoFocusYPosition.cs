using CALBETOR.Core.Geometry;
using BioAssemblyBot.Core.SingleCellStageProvider;

namespace BioAssemblyBot.Core.SingleCell
{
    /// <summary>
    /// The info for very the stage on for the Y pasthrough to 
    /// take vision measurmeents across the stage for an autofocus pass
    /// </summary>
    public class SingleCellAutoFocusYPosition
    {
        private SixAxisPoint _position;
        private FocusYScore _yScore;

        /// <summary>
        /// The score object is stored by reference, not copied.
        /// </summary>
        public SingleCellAutoFocusYPosition(SixAxisPoint position, FocusYScore focusScore)
        {
            this.Position = position;
            this.Score = focusScore;
        }

        /// <summary>
        /// The position on the CZ stage being checked for cell focus
        /// </summary>
        public SixAxisPoint Position { get => _position; private set => _position = value; }

        /// <summary>
        /// The y focus score / focus level / etc.. for this image at this z level
        /// </summary>
        public FocusYScore Score
        {
            get
            {
                return _yScore;
            }
            // Public setter allows replacing the score after construction, while Position stays
            // fixed.
            set
            {
                _yScore = value;
            }
        }
    }
}

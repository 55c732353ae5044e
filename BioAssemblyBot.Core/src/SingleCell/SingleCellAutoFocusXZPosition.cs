using CALBETOR.Core.Geometry;

namespace BioAssemblyBot.Core.SingleCell
{
    /// <summary>
    /// The info for plaxe the stage on for the XZ pasthrough to 
    /// take vision measurmeents across the stage for an autofocus pass
    /// </summary>
    public class SingleCellAutoFocusXZPosition
    {
        private SixAxisPoint _position;
        private int? _xScore;
        private int? _zScore;

        /// <summary>
        /// Either score may be null, which callers can use to mark a position not yet measured.
        /// </summary>
        public SingleCellAutoFocusXZPosition(SixAxisPoint position, int? xscore, int? zscore)
        {
            Position = position;
            XScore = xscore;
            ZScore = zscore;
        }

        /// <summary>
        /// Position is set only through the constructor; the scores stay writable so they can be
        /// filled in after imaging.
        /// </summary>
        public SixAxisPoint Position { get => _position; private set => _position = value; }

        /// <summary>
        /// The x focus score for this image at this z level.
        /// NOTE: "Score" is used synonymously with "Focus Level" as a similar term.
        /// </summary>
        public int? XScore
        {
            get
            {
                return _xScore;
            }
            set
            {
                _xScore = value;
            }
        }

        /// <summary>
        /// The z focus score for this image at this z level.
        /// NOTE: "Score" is used synonymously with "Focus Level" as a similar term.
        /// </summary>
        public int? ZScore
        {
            get
            {
                return _zScore;
            }
            set
            {
                _zScore = value;
            }
        }
    }
}

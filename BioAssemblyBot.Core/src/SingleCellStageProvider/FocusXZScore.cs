/*
 * Holds a tip alignment result: X and Z pixel positions, either of which may be null, plus a
 * TipAlignmentConfidence. The pixel positions are fixed after construction, while Confidence can
 * be reassigned.
 */
using CALBETOR.SingleCellDispense.Core.Models;

namespace BioAssemblyBot.Core.SingleCellStageProvider
{
	public class FocusXZScore
	{
		private int? _xpixel;
		private int? _zpixel;
		private TipAlignmentConfidence _confidence;

		public FocusXZScore(int? xpixel, int? zpixel, TipAlignmentConfidence confidence)
		{
			XPixel = xpixel;
			ZPixel = zpixel;
			Confidence = confidence;
		}

		public int? XPixel { get => _xpixel; private set => _xpixel = value; }
		public int? ZPixel { get => _zpixel; private set => _zpixel = value; }
		public TipAlignmentConfidence Confidence { get => _confidence; set => _confidence = value; }
	}
}

/*
 * Holds a single Y focus value that is set once in the constructor and read-only afterwards.
 */
namespace BioAssemblyBot.Core.SingleCellStageProvider
{
	public class FocusYScore
	{
		private double _yfocus;

		public FocusYScore(double yfocus)
		{
			YFocus = yfocus;
		}

		public double YFocus { get => _yfocus; private set => _yfocus = value; }
	}
}

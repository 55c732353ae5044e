/*
 * Exposes a path step's dispensed length and a call that performs its move.
 */
namespace CALBETOR.Core.Geometry
{
	public interface IPreparedPathStep
	{
		double DispensedLength { get; }
		void Move(bool filePointsCheckedForSafeBounds = false);
	}
}

/*
 * Holds two print polylines with their indices, labelled current and destination, plus optional
 * first and last on-path points with their indices, all as public mutable fields. The constructors
 * store values as given, without checking the indices against the polylines.
 */
using CALBETOR.Core.Geometry;

namespace BioAssemblyBot.Printing;

public class PrintPolylineRelation
{
    public PrintPolyline CurrentPrintPolyline;
    public int CurrentPrintPolylineIndex;
    public PrintPolyline DestinationPrintPolyline;
    public int DestinationPrintPolylineIndex;
    /// <summary>
    /// The on-path indices are nullable, so a relation can carry its first and last points without
    /// an index for them.
    /// </summary>
    public Point3d FirstOnPath;
    public int? FirstOnPathIndex;
    public Point3d LastOnPath;
    public int? LastOnPathIndex;

    /// <summary>
    /// Leaves every field at its default: polylines and points null, the two polyline indices zero,
    /// and the on-path indices null.
    /// </summary>
    public PrintPolylineRelation()
    {
    }

    /// <summary>
    /// Passes null for both on-path points and both on-path indices, so a relation built this way
    /// carries no on-path data.
    /// </summary>
    public PrintPolylineRelation(PrintPolyline currentPrintPolyline, int currentPrintPolylineIndex,
        PrintPolyline destinationPrintPolyline, int destinationPrintPolylineIndex)
        : this(currentPrintPolyline, currentPrintPolylineIndex, destinationPrintPolyline, destinationPrintPolylineIndex, null, null, null, null)
    {
    }

    public PrintPolylineRelation(PrintPolyline currentPrintPolyline, int currentPrintPolylineIndex,
        PrintPolyline destinationPrintPolyline, int destinationPrintPolylineIndex, Point3d firstOnPath,
        int? firstOnPathIndex, Point3d lastOnPath, int? lastOnPathIndex)
    {
        CurrentPrintPolyline = currentPrintPolyline;
        CurrentPrintPolylineIndex = currentPrintPolylineIndex;
        DestinationPrintPolyline = destinationPrintPolyline;
        DestinationPrintPolylineIndex = destinationPrintPolylineIndex;
        FirstOnPath = firstOnPath;
        LastOnPath = lastOnPath;
        FirstOnPathIndex = firstOnPathIndex;
        LastOnPathIndex = lastOnPathIndex;
    }
}

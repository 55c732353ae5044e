/*
 * Organises per-layer print paths into a containment tree and reshapes them so nested outlines can
 * be printed as connected, continuous runs. CreateChildrenToParentPaths sorts polylines by 2D
 * bounding-box area and makes the smallest polyline that encloses each one its parent. For each
 * pair it picks the shortest connecting segment, trims the paths around the connection points and
 * records a PrintPolylineRelation on both sides. ModifyParentLinesForContinuousPrint then reads
 * those relations and cuts parent paths into pieces between the connection points, linking the
 * pieces through NextSibling and rewriting relations that named the old parent. The static flags
 * switch extra checks on for every instance, and the Path setter computes BoundingBox2D, which
 * both containment and area ordering read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CALBETOR.Core.Geometry;
using CALBETOR.Core.Geometry.Polyline;
using log4net;

namespace BioAssemblyBot.Printing
{
  [Serializable]
  public class PrintPolyline : IPrintFeature, ICloneable
  {
    /// <summary>
    /// Shared by all instances; when true, FindShortestConnectingPath rejects any connector whose
    /// midpoint lies inside one of the input geometry paths.
    /// </summary>
    public static bool EnableSlicingConnectorExternalPerimeterCheck { get; set; }
    /// <summary>
    /// When true, a containing polyline is accepted as parent only if both polylines'
    /// ExteriorPerimeter values compare equal.
    /// </summary>
    public static bool EnableSlicingPathDescendancyExternalPerimeterCheck { get; set; }
    /// <summary>
    /// Chooses FindShortestConnectingSegment over DistanceBetweenLines2D when pairing segments, and
    /// the distance-based rather than the index-window test in FindShortestConnectingPath.
    /// </summary>
    public static bool EnableSlicingConnectorDistanceCheck { get; set; }

    public const float LineWidthBias = 0.37f;

    /// <summary>
    /// One generator for all instances; the fixed seed makes DebugIds repeat from run to run when
    /// polylines are created in the same order.
    /// </summary>
    private static readonly Random DebugIdGenerator = new Random(12345);
    /// <summary>
    /// The LineSegment constructor overwrites this with the segment's Id;
    /// SourceConnectionPointIsOnBothSidesOfNewParent compares DebugIds to tell which side of a
    /// relation is this polyline.
    /// </summary>
    public ushort DebugId { get; set; } = (ushort) DebugIdGenerator.Next();
    private readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    private PrintPolyline _parent;

    /// <summary>
    /// Kept in step with Parent by the Parent setter; Clone copies the references into a new list.
    /// </summary>
    public readonly List<PrintPolyline> Children = new List<PrintPolyline>();

    /// <summary>
    /// One entry per child linked through SetRelations, with this polyline on the Current side;
    /// ClearRelations empties it.
    /// </summary>
    public List<PrintPolylineRelation> ChildRelations = new List<PrintPolylineRelation>();

    /// <summary>
    /// Set on the child by SetRelations to the connector chosen toward its parent;
    /// BetweenConnections passes it on to the pieces it creates.
    /// </summary>
    public LineSegment ShortestDistance;

    /// <summary>
    /// Assigning an empty Path still runs the setter, so BoundingBox2D is built from the untouched
    /// extremes (min at float.MaxValue, max at float.MinValue).
    /// </summary>
    public PrintPolyline()
    {
      Id = Guid.NewGuid();
      TopLevelParentId = Guid.Empty;
      Path = new List<Point3d>();
    }

    /// <summary>
    /// A single point gives a bounding box of zero width and height.
    /// </summary>
    public PrintPolyline(Point3d point)
    {
      Initialize();
      Path = new List<Point3d>() {point};
    }


    /// <summary>
    /// The path holds just the segment's two endpoints, a then b.
    /// </summary>
    public PrintPolyline(LineSegment lineSegment)
    {
      Initialize();
      DebugId = lineSegment.Id;
      Path = new List<Point3d>() {lineSegment.a, lineSegment.b};
    }

    /// <summary>
    /// ToList copies the sequence, so later Add calls do not change the caller's collection.
    /// </summary>
    public PrintPolyline(IEnumerable<Point3d> points)
    {
      Initialize();
      Path = points.ToList();
    }

    private List<Point3d> _path;
    public Guid Id { get; set; }
    public Guid TopLevelParentId { get; set; }

    /// <summary>
    /// Depends only on TopLevelParentId, not on Parent; GetInnermostChildren and
    /// ModifyParentLinesForContinuousPrint filter on it.
    /// </summary>
    public bool HasParent => TopLevelParentId != Guid.Empty;
    public Polyline ExteriorPerimeter { get; set; }

    public PrintPolylineRelation ParentRelation { get; set; }
    public PrintPolyline NextSibling { get; set; }

    public PrintPolyline Parent
    {
      get => _parent;
      set
      {
        // The setter moves this polyline from the previous parent's Children to the new one's.
        if (_parent == value) return;
        _parent?.Children.Remove(this);
        _parent = value;
        _parent?.Children.Add(this);
      }
    }

    /// <summary>
    /// Highest Z over the path, e.g. points at Z 1.2 and 1.5 give 1.5; an empty path gives
    /// float.MinValue.
    /// </summary>
    public float PrintAtZ
    {
      get
      {
        var result = float.MinValue;
        foreach (var point in Path)
          if (point.Z > result)
            result = point.Z;
        return result;
      }
    }

    /// <summary>
    /// The parameterless constructor gives the clone a new Id, an empty Path and no
    /// TopLevelParentId; _parent is set directly, bypassing the setter, so the parent's Children
    /// list does not gain the clone, and child objects and relations are shared rather than copied.
    /// </summary>
    public object Clone()
    {
      var clone = new PrintPolyline
      {
        _parent = _parent,
        ParentRelation = ParentRelation,
        NextSibling = NextSibling,
        ShortestDistance = ShortestDistance,
        ExteriorPerimeter = ExteriorPerimeter,
        DebugId = DebugId
      };
      foreach (var child in Children) clone.Children.Add(child);
      foreach (var childRelation in ChildRelations) clone.ChildRelations.Add(childRelation);

      return clone;
    }

    /// <summary>
    /// Writes both sides of the link: the child's ParentRelation has the child as Current and this
    /// polyline as Destination, and the mirrored entry goes into ChildRelations; Parent and
    /// Children are left unchanged.
    /// </summary>
    public void SetRelations(PrintPolyline childPolyline, int connectorIndex, int childConnectorIndex, LineSegment shortestDistanceToParent,
        int? firstOnPathIndex, int? lastOnPathIndex, Point3d firstOnPath, Point3d lastOnPath)
    {
      childPolyline.ShortestDistance = shortestDistanceToParent;
      childPolyline.ParentRelation = new PrintPolylineRelation(childPolyline, childConnectorIndex, this, connectorIndex, firstOnPath, firstOnPathIndex, lastOnPath, lastOnPathIndex);

      ChildRelations.Add(new PrintPolylineRelation(this, connectorIndex, childPolyline, childConnectorIndex, firstOnPath, firstOnPathIndex, lastOnPath, lastOnPathIndex));
    }

    /// <summary>
    /// ShortestDistance, Parent and Children are kept; CreateChildrenToParentPaths calls this first
    /// so repeated runs do not pile up relations.
    /// </summary>
    public void ClearRelations()
    {
      ParentRelation = null;
      NextSibling = null;
      ChildRelations.Clear();
    }

    /// <summary>
    /// Empties the existing list in place, so BoundingBox2D still describes the old points.
    /// </summary>
    public void ClearPath()
    {
      Path?.Clear();
    }

    public List<Point3d> Path
    {
      get => _path;
      // The bounding box is recomputed only on assignment, with Z flattened to 0; Add, ClearPath
      // and in-place edits of the list leave it as it was.
      set
      {
        _path = value;

        var minX = float.MaxValue;
        var maxX = float.MinValue;
        var minY = float.MaxValue;
        var maxY = float.MinValue;
        foreach (var point3d in _path) {
          if (point3d.X < minX) minX = point3d.X;
          if (point3d.X > maxX) maxX = point3d.X;
          if (point3d.Y < minY) minY = point3d.Y;
          if (point3d.Y > maxY) maxY = point3d.Y;
        }
        BoundingBox2D = new BoundingBox(minX, minY, 0.0f, maxX, maxY, 0.0f);
      }
    }
    public BoundingBox BoundingBox2D { get; set; }
    /// <summary>
    /// Used by the non-default constructors; the parameterless constructor does the same two
    /// assignments itself.
    /// </summary>
    public void Initialize()
    {
      Id = Guid.NewGuid();
      TopLevelParentId = Guid.Empty;
    }
    /// <summary>
    /// The Add overloads change Path in place, so it must be non-null and BoundingBox2D is not
    /// refreshed.
    /// </summary>
    public void Add(PrintPolyline printPolyline)
    {
      Path.AddRange(printPolyline.Path);
    }

    public void Add(Point3d pathPoint)
    {
      Path.Add(pathPoint);
    }

    public void Add(IEnumerable<Point3d> pathPointList)
    {
      Path.AddRange(pathPointList.ToList());
    }

    /// <summary>
    /// Starts from polylines with no NextSibling, then drops any that another polyline names as its
    /// NextSibling; e.g. A.Next = B, B and C with none gives [B, C], then B is removed, leaving
    /// [C].
    /// </summary>
    public static List<PrintPolyline> GetStartParents(List<PrintPolyline> printPolylines)
    {
      var printPolyline = printPolylines.Where(x => x.NextSibling == null).ToList();

      for (var i = printPolylines.Count() - 1; i >= 0; i--)
        if (printPolyline.Contains(printPolylines[i].NextSibling)) printPolyline.Remove(printPolylines[i].NextSibling);

      return printPolyline;
    }

    /// <summary>
    /// Returns the polylines whose TopLevelParentId is still Guid.Empty.
    /// </summary>
    public static List<PrintPolyline> GetInnermostChildren(List<PrintPolyline> printPolylines)
    {
      return printPolylines.Where(x => !x.HasParent).ToList();
    }

    /// <summary>
    /// True when every point of this path lies inside the other polyline, checked first against its
    /// bounding box and then against its outline; an empty path returns true.
    /// </summary>
    private bool Contains2D(PrintPolyline printPolyline)
    {
      foreach (var point3d in Path) {
        if (!printPolyline.BoundingBox2D.Contains2D(point3d)) return false;
        if (!printPolyline.Contains2D(point3d)) return false;
      }

      return true;
    }

    /// <summary>
    /// Even-odd ray test, toggling once for each edge whose half-open X span holds the point and
    /// whose crossing lies above it. Vertical edges never pass the span test, so the division never
    /// has a zero denominator. Square (0,0),(2,0),(2,2),(0,2) with point (1,1): only the top edge
    /// crosses above, so the result is true.
    /// </summary>
    private bool Contains2D(Point3d point3d)
    {
      var result = false;
      var polyCorners = Path.Count;
      int i, j;
      for (i = 0, j = polyCorners - 1; i < polyCorners; j = i++)
        if (Path[i].X <= point3d.X && point3d.X < Path[j].X || Path[j].X <= point3d.X && point3d.X < Path[i].X)
          if (point3d.Y < (Path[j].Y - Path[i].Y) * (point3d.X - Path[i].X) / (Path[j].X - Path[i].X) + Path[i].Y)
            result = !result;

      return result;
    }

    /// <summary>
    /// Mutates the polylines passed in, adding relations and, when modifyChildLines is set,
    /// trimming child paths; it returns a new list sorted by descending area.
    /// </summary>
    public static List<PrintPolyline> CreateChildrenToParentPaths(List<PrintPolyline> printPolylinesOriginal, IReadOnlyList<Polyline> inputGeometryPaths,
        double lineWidth, bool modifyChildLines)
    {
      // With ascending area, every candidate at j > i is at least as large, so the first one that
      // contains polyline i is its smallest enclosing polyline.
      var printPolylines = printPolylinesOriginal.OrderBy(x => x.BoundingBox2D.AreaXY).ToList();

      foreach (var printPolyline in printPolylines) printPolyline.ClearRelations();

      var parentChildRelations = new List<Tuple<PrintPolyline, PrintPolyline>>();
      // Radius of the circle around each connection point where paths are cut; e.g. lineWidth 0.4
      // gives 0.074.
      var margin = 0.185f * lineWidth;

      for (var i = 0; i < printPolylines.Count; i++)
      {
        var printPolyline = printPolylines[i];
        for (var j = i + 1; j < printPolylines.Count; j++)
        {
          var printPolylineExamination = printPolylines[j];
          if (printPolyline != printPolylineExamination)
            if (printPolyline.Contains2D(printPolylineExamination))
              if (!EnableSlicingPathDescendancyExternalPerimeterCheck || printPolyline.ExteriorPerimeter == printPolylineExamination.ExteriorPerimeter)
              {
                // Item1 is the parent and Item2 the child; the break gives each child at most one
                // parent, while a parent may collect many children.
                parentChildRelations.Add(new Tuple<PrintPolyline, PrintPolyline>(printPolylineExamination, printPolyline));
                break;
              }
        }
      }

      // Larger parents are connected first, so when an inner parent is handled its own
      // ParentRelation already exists for the insertNewParent test in FindShortestConnectingPath.
      parentChildRelations = parentChildRelations.OrderByDescending(x => x.Item1.BoundingBox2D.AreaXY).ToList();

      foreach (var (parent, child) in parentChildRelations)
      {
        // The connector's a end is used on the parent and its b end on the child below.
        parent.FindShortestConnectingPath(child, inputGeometryPaths, lineWidth, out var shortestPath, out var connectorIndex, 
          out var childConnectorIndex);

        if (shortestPath != null && connectorIndex.HasValue && childConnectorIndex.HasValue)
        {
          FindModifiedConnectionPoints(parent, shortestPath.a, margin, out var firstOnPathIndex0, out var lastOnPathIndex0, 
            out var firstOnPath, out var lastOnPath, out var connectionPointsAreInDirectOrder);

          // Rotates and trims the child path to start and end at the circle crossings;
          // childConnectorIndex becomes 0, or null when nothing could be cut.
          if (modifyChildLines) 
            FindModifiedConnectionPoints(child, shortestPath.b, margin, ref childConnectorIndex);

          // When modifyChildLines is false, childConnectorIndex stays the child segment index
          // chosen by FindShortestConnectingPath.
          if (childConnectorIndex.HasValue)
            parent.SetRelations(child, connectorIndex.Value, childConnectorIndex.Value, shortestPath, firstOnPathIndex0, lastOnPathIndex0, firstOnPath, lastOnPath);
        }
      }

      printPolylines = printPolylines.OrderByDescending(x => x.BoundingBox2D.AreaXY).ToList();
      return printPolylines;
    }

    /// <summary>
    /// Works on the same list it receives, removing old parents and adding the new pieces. Because
    /// the filter keeps only polylines whose TopLevelParentId is Guid.Empty, the grouping yields at
    /// most one group; GroupBy buffers its source when enumeration starts, so list edits below do
    /// not disturb this loop.
    /// </summary>
    public static List<PrintPolyline> ModifyParentLinesForContinuousPrint(List<PrintPolyline> printPolylinesOriginal)
    {
      PrintPolyline newPart;
      PrintPolylineRelation relation;
      var printPolylines = printPolylinesOriginal;

      foreach (var startParentGroups in printPolylines.Where(x => !x.HasParent).GroupBy(x => x.TopLevelParentId))
      {
        // Sorted by where each child meets its parent; polylines whose index is null sort first.
        var sourcePolylines = startParentGroups.OrderBy(x => x.ParentRelation?.FirstOnPathIndex).ToList();
        var noSources = sourcePolylines.Count();
        PrintPolyline prevConnectorPolyline = null;
        for (var i = 0; i < noSources; i++)
        {
          var sourcePolyline = sourcePolylines[i];
          // Destinations wrap around, e.g. with three sources the pairs are 0→1, 1→2 and 2→0.
          var destinationPolyline = sourcePolylines[(i + 1) % noSources];
          relation = sourcePolyline.ParentRelation;

          if (relation.FirstOnPathIndex == null || relation.LastOnPathIndex == null || destinationPolyline.ParentRelation.FirstOnPathIndex == null)
            continue;

          // The current source's exit crossing on the parent and the next source's entry crossing
          // bound the parent stretch that becomes newPart.
          var currentStartAtIndex = relation.FirstOnPathIndex;
          var currentEndAtPoint = relation.FirstOnPath;
          var parentEndAtIndex = relation.LastOnPathIndex;
          var parentEndAtPoint = relation.LastOnPath;
          var parentStartAtIndex = destinationPolyline.ParentRelation.FirstOnPathIndex;
          var parentStartAtPoint = destinationPolyline.ParentRelation.FirstOnPath;


          // The clone takes the parent's place in the list; its Path is refilled starting from
          // this source's exit point.
          printPolylines.Remove(relation.DestinationPrintPolyline);
          newPart = (PrintPolyline) relation.DestinationPrintPolyline.Clone();
          newPart.ClearPath();
          newPart.ChildRelations.RemoveAll(x => x.DestinationPrintPolyline.Id == sourcePolyline.Id);
          newPart.Add(parentEndAtPoint);
          
          // Parent vertices are copied only when the next source enters on a different parent
          // segment, or when there is a single source.
          if (currentStartAtIndex != parentStartAtIndex || noSources == 1)
          {
            // For the first source of a parent that has its own parent, the parent is split in
            // two: newPart runs from the exit onward, and childPolylinePart runs from index 0 up
            // to the entry, linked by a relation at index 0.
            if (relation.DestinationPrintPolyline.ParentRelation != null && i == 0)
            {
              var neighborsEndAtIndex = parentEndAtIndex.Value;

              int neighborsStartAtIndex;
              // With one source there is no next entry, so the piece runs to the last index before
              // any closing duplicate point.
              if (noSources == 1) neighborsStartAtIndex = relation.DestinationPrintPolyline.LastUsableIndex().Value;
              else neighborsStartAtIndex = parentStartAtIndex.Value;

              // Forward walk that wraps past the end; e.g. with 10 points, from 7 to 2 gives 7, 8,
              // 9, 0, 1, 2.
              newPart.Add(relation.DestinationPrintPolyline.BetweenConnections(neighborsEndAtIndex, neighborsStartAtIndex, false));

              if(noSources > 1)
                newPart.Add(parentStartAtPoint);

              printPolylines.Add(newPart);

              int childEndIndex;
              // With one source the cut falls at the parent segment index stored in the relation,
              // not at a crossing index.
              if (noSources == 1) childEndIndex = relation.DestinationPrintPolylineIndex;
              else childEndIndex = currentStartAtIndex.Value;

              var childPolylinePart = relation.DestinationPrintPolyline.BetweenConnections(0, childEndIndex, false);
              childPolylinePart.Add(currentEndAtPoint);

              printPolylines.Add(childPolylinePart);

              newPart.ChildRelations.Insert(0, new PrintPolylineRelation(newPart, 0, childPolylinePart, 0));
            }
            else
            {
              // A parent with no parent always ends its piece at the next entry point; otherwise
              // only the last source runs to the path end without one.
              var isLastSource = i == (noSources - 1);
              var hasParentRelation = relation.DestinationPrintPolyline.ParentRelation != null;

              int neighborsEndAtIndex = parentEndAtIndex.Value;

              int neighborsStartAtIndex;

              if (!hasParentRelation)
                neighborsStartAtIndex = parentStartAtIndex.Value;
              else if (isLastSource)
                neighborsStartAtIndex = relation.DestinationPrintPolyline.LastUsableIndex().Value;
              else
                neighborsStartAtIndex = parentStartAtIndex.Value;

              newPart.Add(relation.DestinationPrintPolyline.BetweenConnections(neighborsEndAtIndex, neighborsStartAtIndex, false));

              if (!hasParentRelation)
                newPart.Add(parentStartAtPoint);
              else if (!isLastSource)
                newPart.Add(parentStartAtPoint);

              printPolylines.Add(newPart);
            }

            // Links the previous source's piece to this one so the pieces print in source order.
            if (prevConnectorPolyline != null) prevConnectorPolyline.NextSibling = newPart;
          }
          else if (currentStartAtIndex == parentStartAtIndex)
          {
            newPart.Add(parentEndAtPoint);
            newPart.Add(parentStartAtPoint);
            printPolylines.Add(newPart);

            if (prevConnectorPolyline != null) prevConnectorPolyline.NextSibling = newPart;
          } 

          // Every relation or NextSibling link that named the original parent now points at
          // newPart with index 0, including the ChildRelations copied into newPart by Clone, whose
          // Current side still names the original.
          foreach (var polyline in printPolylines)
          {
            foreach (var childRelation in polyline.ChildRelations)
            {
              if (childRelation.DestinationPrintPolyline.Id == relation.DestinationPrintPolyline.Id)
              {
                childRelation.DestinationPrintPolyline = newPart;
                childRelation.DestinationPrintPolylineIndex = 0;
              }

              if (childRelation.CurrentPrintPolyline.Id == relation.DestinationPrintPolyline.Id)
              {
                childRelation.CurrentPrintPolyline = newPart;
                childRelation.CurrentPrintPolylineIndex = 0;
              }
            }

            if (polyline.NextSibling == relation.DestinationPrintPolyline)
            {
              polyline.NextSibling = newPart;
            }
          }

          prevConnectorPolyline = newPart;
        }
      }

      return printPolylines;
    }

    /// <summary>
    /// Finds where the path crosses a circle of radius margin around the desired point.
    /// lastModifiedConnectionPoint keeps the lowest crossing index and firstModifiedConnectionPoint
    /// the highest, and they come back as firstOnPath* and lastOnPath*. A null point, a path of
    /// fewer than two points or no crossing leaves every output null.
    /// </summary>
    private static void FindModifiedConnectionPoints(PrintPolyline printPolyline, Point3d desiredConnectionPointOnPrintPolyline, 
      double margin, out int? firstOnPathIndex, out int? lastOnPathIndex, out Point3d firstOnPath, out Point3d lastOnPath, out bool? connectionPointsAreInDirectOrder)
    {
      bool aOnDirectionMatch = false, bOnDirectionMatch = false;
      Point3d p0 = null, p1 = null;
      firstOnPathIndex = null;
      lastOnPathIndex = null;
      firstOnPath = null;
      lastOnPath = null;
      connectionPointsAreInDirectOrder = null;
      if (desiredConnectionPointOnPrintPolyline == null) return;
      if (printPolyline.Path.Count < 2) return;
      var smallestIndex = int.MaxValue;
      var lastModifiedConnectionPoint = new Tuple<int, Point3d, bool?, bool?>(smallestIndex, null, null, null);
      var biggestIndex = int.MinValue;
      var firstModifiedConnectionPoint = new Tuple<int, Point3d, bool?, bool?>(biggestIndex, null, null, null);
      for (var i = 0; i < printPolyline.Path.Count; i++)
      {
        // With two points, the closing segment 1→0 would repeat segment 0→1.
        if (printPolyline.Path.Count == 2 && i == 1) continue;
        var currentIndex = i % printPolyline.Path.Count;
        var nextIndex = (i + 1) % printPolyline.Path.Count;
        var a = printPolyline.Path[currentIndex];
        var b = printPolyline.Path[nextIndex];

        var lineSegment = new LineSegment(a, b);
        var count = lineSegment.Find2DCircleIntersections(desiredConnectionPointOnPrintPolyline, (float) margin, out p0, out p1, out aOnDirectionMatch, out bOnDirectionMatch);
        
        switch (count)
        {
            case 1:
              var point = p0 != null ? p0 : p1;
              if (point == null) continue;

              // An endpoint whose direction flag is false is a candidate, and it can lower the
              // lowest index, raise the highest, or both.
              if (aOnDirectionMatch == false)
              {
                if (currentIndex < lastModifiedConnectionPoint.Item1)
                  lastModifiedConnectionPoint = new Tuple<int, Point3d, bool?, bool?>(currentIndex, point, aOnDirectionMatch, bOnDirectionMatch);
                
                if (currentIndex > firstModifiedConnectionPoint.Item1)
                  firstModifiedConnectionPoint = new Tuple<int, Point3d, bool?, bool?>(currentIndex, point, aOnDirectionMatch, bOnDirectionMatch);
              }

              if (bOnDirectionMatch == false)
              {
                if (nextIndex < lastModifiedConnectionPoint.Item1)
                  lastModifiedConnectionPoint = new Tuple<int, Point3d, bool?, bool?>(nextIndex, point, aOnDirectionMatch, bOnDirectionMatch);
                
                if (nextIndex > firstModifiedConnectionPoint.Item1)
                  firstModifiedConnectionPoint = new Tuple<int, Point3d, bool?, bool?>(nextIndex, point, aOnDirectionMatch, bOnDirectionMatch);
              }

              break;

            // to high angle -> path penetrates the margin circle and goes out again and/or is totally locked in the circle (e.g. no points outside)
            case 2:
              // Two crossings on one segment are taken only if they widen both ends at once; the
              // first segment hit always qualifies, since the bounds start at int.MaxValue and
              // int.MinValue.
              if (p1 != null && p0 != null && currentIndex < lastModifiedConnectionPoint.Item1 && nextIndex > firstModifiedConnectionPoint.Item1)
              {
                lastModifiedConnectionPoint = new Tuple<int, Point3d, bool?, bool?>(currentIndex, p1, null, null);
                firstModifiedConnectionPoint = new Tuple<int, Point3d, bool?, bool?>(nextIndex, p0, null, null);
              }
              
              break;
        }
      }

      if (lastModifiedConnectionPoint.Item1 == int.MaxValue) 
      {
        return;
      }
      // When both ends compare equal, both are replaced by the desired point itself, keeping their
      // indices.
      if (lastModifiedConnectionPoint.Item2 == firstModifiedConnectionPoint.Item2)
      {
        lastModifiedConnectionPoint = new Tuple<int, Point3d, bool?, bool?>(lastModifiedConnectionPoint.Item1, desiredConnectionPointOnPrintPolyline, lastModifiedConnectionPoint.Item3, lastModifiedConnectionPoint.Item4);
        firstModifiedConnectionPoint = new Tuple<int, Point3d, bool?, bool?>(firstModifiedConnectionPoint.Item1, desiredConnectionPointOnPrintPolyline, firstModifiedConnectionPoint.Item3, firstModifiedConnectionPoint.Item4);
      }

      // Read from the low-index record if both its flags are set, otherwise from the high one;
      // two-crossing records carry null flags, which yields false.
      if (lastModifiedConnectionPoint.Item3.HasValue && lastModifiedConnectionPoint.Item4.HasValue)
        connectionPointsAreInDirectOrder = lastModifiedConnectionPoint.Item3 == true && lastModifiedConnectionPoint.Item4 == false;
      else
        connectionPointsAreInDirectOrder = firstModifiedConnectionPoint.Item3 == true && firstModifiedConnectionPoint.Item4 == false;

      firstOnPathIndex = lastModifiedConnectionPoint.Item1;
      lastOnPathIndex = firstModifiedConnectionPoint.Item1;
      firstOnPath = lastModifiedConnectionPoint.Item2;
      lastOnPath = firstModifiedConnectionPoint.Item2;
    }


    /// <summary>
    /// Cuts the path down to the stretch between the two crossings and puts the crossing points at
    /// its ends. Direct order, 10 points, first 3, last 5: old 3, 4, 5 stay, framed by firstOnPath
    /// and lastOnPath. Otherwise the path is rotated to start at old 5, old 4 is dropped, and
    /// lastOnPath and firstOnPath frame it, giving 11 points.
    /// </summary>
    private static void FindModifiedConnectionPoints(PrintPolyline printPolyline, Point3d desiredConnectionPointOnPrintPolyline, 
      double margin, ref int? lastOnPathIndex)
    {
      FindModifiedConnectionPoints(printPolyline, desiredConnectionPointOnPrintPolyline, 
      margin, out var firstOnPathIndex, out var lastOnPathIndex2, out var firstOnPath, out var lastOnPath, out var connectionPointsAreInDirectOrder);

      // Any missing output leaves the path and the index unchanged.
      if (firstOnPathIndex == null || lastOnPathIndex2 == null || connectionPointsAreInDirectOrder == null || firstOnPath == null || lastOnPath == null)
        return;

      int indecesAffected;
      if (connectionPointsAreInDirectOrder == true)
      {
        indecesAffected = lastOnPathIndex2.Value - firstOnPathIndex.Value + 1;
        printPolyline.Path.RemoveRange(0, firstOnPathIndex.Value); 
      }
      else
      {
        indecesAffected = (printPolyline.Path.Count() - lastOnPathIndex2.Value + firstOnPathIndex.Value + 1);
        for (var i = 0; i < lastOnPathIndex2; i++)
        {
          var oldPoint = printPolyline.Path[0];
          printPolyline.Path.RemoveAt(0);
          printPolyline.Path.Add(oldPoint);
        }
      }

      var absoluteIndecesAffected = printPolyline.Path.Count() - indecesAffected;
      if (absoluteIndecesAffected > 0)
        printPolyline.Path.RemoveRange(indecesAffected, absoluteIndecesAffected);
      
      if (connectionPointsAreInDirectOrder == true)
      {
        printPolyline.Path.Insert(0, firstOnPath);
        printPolyline.Path.Add(lastOnPath);
      }
      else
      {
        printPolyline.Path.Insert(0, lastOnPath);
        printPolyline.Path.Add(firstOnPath);
      }

      // The trimmed path begins at the connection, so the index becomes 0, or null if no points
      // remain.
      lastOnPathIndex = null;

      if (printPolyline?.Path?.Count > 0)
        lastOnPathIndex = 0;
    }

    /// <summary>
    /// Builds closed segment lists for both paths, including each path's last-to-first segment, and
    /// pairs every segment of this path with every segment of the other. It returns (connector,
    /// this segment index, other segment index) sorted by connector length, shortest first; e.g. 4
    /// and 5 points give up to 20 tuples.
    /// </summary>
    private List<Tuple<LineSegment, int, int>> GetClosestPathsCombinationArray(PrintPolyline other)
    {
      var paths = new List<Tuple<LineSegment, int, int>>();
      int i;
      int j;
      int k;
      var noThis = Path.Count;
      var lineSegments = new List<LineSegment>();
      for (i = 0; i < noThis; i++)
      {
        var next = (i + 1) % noThis;
        lineSegments.Add(new LineSegment(Path[i], Path[next]));
      }

      var otherLineSegments = new List<LineSegment>();
      for (j = 0, k = other.Path.Count; j < k; j++)
      {
        var jNext = (j + 1) % k;
        otherLineSegments.Add(new LineSegment(other.Path[j], other.Path[jNext]));
      }

      var currentSegment = 0;
      foreach (var lineSegment1 in lineSegments)
      {
        var otherSegment = 0;
        foreach (var lineSegment2 in otherLineSegments)
          try
          {
            var shortestSegment = EnableSlicingConnectorDistanceCheck
              ? lineSegment1.FindShortestConnectingSegment(lineSegment2)
              : LineSegment.DistanceBetweenLines2D(lineSegment1, lineSegment2);
            if (shortestSegment == null) continue;
            paths.Add(new Tuple<LineSegment, int, int>(shortestSegment, currentSegment, otherSegment));
          }
          finally
          {
            // The finally block also runs when continue skips a null result, so otherSegment
            // always matches the segment's position in otherLineSegments.
            otherSegment++;
          }

        currentSegment++;
      }

      var pathsList = paths.OrderBy(x => x.Item1.Length()).ToList();

      return pathsList;
    }

    /// <summary>
    /// Walks candidates shortest first and stops at the first one that passes the perimeter filter
    /// and is not rejected by the insertNewParent test. If every passing candidate is rejected, the
    /// outputs hold the last one that passed; if none pass, they stay null.
    /// </summary>
    private void FindShortestConnectingPath(PrintPolyline printPolyline, IReadOnlyList<Polyline> geometryPaths, double lineWidth,
      out LineSegment shortestPath, out int? thisConnectorIndex, out int? otherConnectorIndex)
    {
      shortestPath = null;
      thisConnectorIndex = null;
      otherConnectorIndex = null;

      var closestPathsCombinationArray = GetClosestPathsCombinationArray(printPolyline);

      if (closestPathsCombinationArray == null) 
        return;

      if(!closestPathsCombinationArray.Any()) 
        return;

      foreach (var closestPaths in closestPathsCombinationArray)
      {
        // discard if shortest connection is either inside parent or exceeding outer bounds of models root perimeter,
        // so child will be bridged onto the parent
        if ((!EnableSlicingConnectorExternalPerimeterCheck ||
                !geometryPaths.Any(x => x.Contains2D(closestPaths.Item1.MiddlePoint()))))
        {
          shortestPath = closestPaths.Item1;
          thisConnectorIndex = closestPaths.Item2;
          otherConnectorIndex = closestPaths.Item3;

          var insertNewParent = true;
          // A polyline with no ParentRelation of its own accepts the first candidate that passes.
          if (ParentRelation == null) insertNewParent = false;
          else insertNewParent = EnableSlicingConnectorDistanceCheck ? SourceConnectionPointIsOnBothSidesOfNewParent(shortestPath, thisConnectorIndex.Value, ParentRelation, lineWidth) 
            : SourceConnectionPointIsOnBothSidesOfNewParent(thisConnectorIndex.Value, ParentRelation);

          if (!insertNewParent)
            return;
        }
      }
    }

    /// <summary>
    /// True means reject the candidate. That happens when the source vertex lies within 2 × margin
    /// of any existing child connection vertex or its neighbours, or when either end of the
    /// connector lies within 2 × margin of either end of this polyline's own parent link. Called
    /// with margin = lineWidth, so 0.4 gives 0.8.
    /// </summary>
    private bool SourceConnectionPointIsOnBothSidesOfNewParent(LineSegment shortestPath, int sourceOnPath, PrintPolylineRelation lastRelation, double margin)
    {
      var connectionAreas = new List<Point3d>();
      foreach (var printPolylineRelation in ChildRelations)
      {
        var intendedToCrossPath = printPolylineRelation.CurrentPrintPolyline.DebugId == this.DebugId
          ? printPolylineRelation.CurrentPrintPolylineIndex
          : printPolylineRelation.DestinationPrintPolylineIndex;
        var next = intendedToCrossPath + 1;
        if (next >= Path.Count) next = 0;
        var previous = intendedToCrossPath - 1;
        if (previous < 0) previous = Path.Count - 1;
        connectionAreas.Add(Path[intendedToCrossPath]);
        connectionAreas.Add(Path[next]);
        connectionAreas.Add(Path[previous]);
      }

      // so it will not take into account points that are too near where the shortest path will be placed on the
      // new parent polyline that will take this
      var farEnough = margin * 2;

      foreach (var connectionArea in connectionAreas)
      {
        if (Path[sourceOnPath].Distance(connectionArea) < farEnough)
          return true;
      }

      var pointAtParentDestination = lastRelation.DestinationPrintPolyline.Path[lastRelation.DestinationPrintPolylineIndex];
      var pointAtCurrent = lastRelation.CurrentPrintPolyline.Path[lastRelation.CurrentPrintPolylineIndex];
      if (shortestPath.StartPoint().Distance(pointAtParentDestination) < farEnough) return true;
      if (shortestPath.EndPoint().Distance(pointAtParentDestination) < farEnough) return true;
      if (shortestPath.StartPoint().Distance(pointAtCurrent) < farEnough) return true;
      if (shortestPath.EndPoint().Distance(pointAtCurrent) < farEnough) return true;
      return false;
    }

    /// <summary>
    /// Index-window form: true when sourceOnPath lies strictly inside ±4 of
    /// ParentRelation.CurrentPrintPolylineIndex, wrapped by the path count of
    /// ParentRelation.DestinationPrintPolyline. Index 2 with 10 points gives start 8 and end 6, so
    /// 9 and 0–5 return true.
    /// </summary>
    private bool SourceConnectionPointIsOnBothSidesOfNewParent(int sourceOnPath, PrintPolylineRelation lastRelation)
    {
      int? currentStart = ParentRelation?.CurrentPrintPolylineIndex - 4;
      while (currentStart < 0) currentStart += ParentRelation?.DestinationPrintPolyline.Path.Count();

      var currentEnd = ParentRelation?.CurrentPrintPolylineIndex + 4;

      currentEnd %= ParentRelation?.DestinationPrintPolyline.Path.Count();

      if (currentStart <= currentEnd && (sourceOnPath <= currentStart || sourceOnPath >= currentEnd)) return false;
      if (currentStart > currentEnd && sourceOnPath >= currentEnd && sourceOnPath <= currentStart) return false;
      return true;
    }

    /// <summary>
    /// Tests every closed edge, including last-to-first, against the segment; a null or empty path,
    /// or a segment with a null end, gives false.
    /// </summary>
    public bool PathsIntersect(LineSegment lineSegment)
    {
      if (Path == null || lineSegment == null || lineSegment.a == null || lineSegment.b == null) return false;
      if (!Path.Any()) return false;

      var pathLines = new List<LineSegment>();
      for (var i = 0; i < Path.Count(); i++)
        pathLines.Add(new LineSegment(Path[i % Path.Count()], Path[(i + 1) % Path.Count()]));

      return pathLines.Any(pathLine => pathLine.Find2DLineSegmentIntersection(lineSegment) != null);
    }

    public bool PathsIntersect(List<LineSegment> lineSegments)
    {
      return lineSegments.Any(PathsIntersect);
    }

    /// <summary>
    /// Compares every edge of one closed outline with every edge of the other and returns true at
    /// the first intersection found.
    /// </summary>
    public bool PathsIntersect(PrintPolyline printPolyline)
    {
      if (Path == null || printPolyline.Path == null) return false;
      if (!Path.Any() || !printPolyline.Path.Any())
        return false;

      int i;
      int j;
      var noThis = Path.Count();
      var noOther = printPolyline.Path.Count();
      var pathLines = new List<LineSegment>();
      for (i = 0; i < noThis; i++)
        pathLines.Add(new LineSegment(Path[i % noThis], Path[(i + 1) % noThis]));

      var otherPathLines = new List<LineSegment>();
      for (j = 0; j < noOther; j++)
        otherPathLines.Add(new LineSegment(printPolyline.Path[j % noOther], printPolyline.Path[(j + 1) % noOther]));

      foreach (var pathLine in pathLines)
      foreach (var otherPathLine in otherPathLines)
        if (pathLine.Find2DLineSegmentIntersection(otherPathLine) != null)
          return true;

      return false;
    }

    /// <summary>
    /// Resamples the path so no step is longer than spacing, and requires at least one point. A
    /// segment of length 1.0 with spacing 0.3 gets 4 equal steps of 0.25, with points at k = 0,
    /// 0.25, 0.5, 0.75, 1.0. The k = 0 point lies on the previous vertex, and the generated points
    /// take their Z from the first point.
    /// </summary>
    public Point3d[] BuildEvenlySpacedPaths(double spacing, double z = 0f)
    {
      var newPoints = new List<Point3d> {_path[0]};

      var newSpacingSqr = spacing * spacing;

      for (var i = 1; i < _path.Count(); i++)
      {
        var distance = _path[i - 1].DistanceSqr2d(_path[i]);
        if (distance <= newSpacingSqr)
        {
          newPoints.Add(_path[i]);
          continue;
        }

        distance = Math.Sqrt(distance);

        var diff = _path[i] - _path[i - 1];
        var theta = Math.Atan2(diff.Y, diff.X);
        var da = Math.Cos(theta);
        var db = Math.Sin(theta);
        var ax = _path[i - 1].X;
        var ay = _path[i - 1].Y;

        double k = 0;
        // perform my loop maths here to reduce the number of iterations
        var parts = Math.Ceiling(distance / spacing);
        var numOfCuts = distance / parts;

        newPoints.Capacity = (int) (newPoints.Count + parts);
        while (k <= distance)
        {
          // just ignore z for now 
          var newPoint = new Point3d(ax + k * da, ay + k * db, _path[0].Z);
          newPoints.Add(newPoint);
          k += numOfCuts;
        }

        // Even out the increment so there is no left over sliver of a slice, we know we didn't end on the last vertex because of the above while loop
        if (k > distance)
          // set last value to the final destination on the last path segment (final polygon), or where rounding stopped the loop a step short of it
          if (i == _path.Count() - 1 || k < distance + numOfCuts / 2)
            newPoints.Add(_path[i]);
      }
      return newPoints.ToArray();
    }

    /// <summary>
    /// Drops the last point when it equals the first; otherwise it returns the Path list itself
    /// rather than a copy.
    /// </summary>
    private List<Point3d> GetThisPathWithoutDuplicateStartEnd()
    {
      var thisPoints = Path;
      if (Path[0] == Path[Path.Count - 1]) thisPoints = Path.GetRange(0, Path.Count - 1);
      return thisPoints;
    }

    private int GetActualPathCount()
    {
      return GetThisPathWithoutDuplicateStartEnd().Count();
    }

    /// <summary>
    /// Last index before any closing duplicate; e.g. a 5-point ring whose last point repeats the
    /// first gives 3, and an empty path gives null.
    /// </summary>
    public int? LastUsableIndex()
    {
      var pathCount = GetActualPathCount();
      if (pathCount > 0)
        return pathCount - 1;
      return null;
    }

    /// <summary>
    /// Inclusive run of points between two indices, moving forward and wrapping past the end;
    /// winding swaps the indices and reverses the result. With 6 points, (4, 1, false) gives 4, 5,
    /// 0, 1 and (4, 1, true) gives 4, 3, 2, 1. The new polyline shares this one's ShortestDistance
    /// and ParentRelation.
    /// </summary>
    public PrintPolyline BetweenConnections(int index1, int index2, bool winding)
    {
      var points = new List<Point3d>();
      var pointsThis = GetThisPathWithoutDuplicateStartEnd();
      var thisCount = GetActualPathCount();
      if (index1 < 0) index1 = index1 += thisCount;
      if (index2 < 0) index2 = index2 += thisCount;

      index1 = index1 % thisCount;
      index2 = index2 % thisCount;

      if (winding)
      {
        var tempIndex = index1;
        index1 = index2;
        index2 = tempIndex;
      }

      if (index1 > index2) // out of order, need to wrap it around
      {
        for (var i = index1; i < pointsThis.Count; i++) points.Add(pointsThis[i]);

        for (var i = 0; i <= index2; i++) points.Add(pointsThis[i]);
      }
      else // in order
      {
        for (var i = index1; i <= index2; i++) points.Add(pointsThis[i]);
      }

      if (winding) points.Reverse();

      return new PrintPolyline(points) {ShortestDistance = ShortestDistance, ParentRelation = ParentRelation};
    }
  }
}

/*
 * Keeps an ordered chain of line segments and joins loose segments or open chains into closed
 * outlines. The first Aggregate grows chains by matching segment ends. The second pairs open
 * chains through their shortest end-to-end joins, merges them, and reports whether every chain
 * ended up closed. Both Aggregate overloads turn every chain counterclockwise by a signed-area
 * sum. The remaining helpers build wall triangles and run an even-odd point-in-outline test in XY.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CALBETOR.Core.Geometry;

namespace CALBETOR.Core.Geometry.Polyline
{
	public sealed class Polyline
	{
		/// <summary>
		/// Every polyline shares this one generator, so each new Id depends on how many polylines
		/// were created before it in the process.
		/// </summary>
		private static readonly Random _idGenerator = new Random(12345);
		/// <summary>
		/// Drawn once per polyline, so every read of Id returns the same value; the fixed seed
		/// makes the sequence repeat between runs.
		/// </summary>
		public ushort Id { get; } = (ushort)_idGenerator.Next();
		/// <summary>
		/// Reverse puts a new list here, so anyone holding the old list still sees the old order,
		/// while the segments themselves have been flipped in place.
		/// </summary>
		public List<LineSegment> Lines = new List<LineSegment>();

		#region Constructors

		public Polyline() { }

		public Polyline(LineSegment lineSegment)
		{
			Add(lineSegment);
		}

		#endregion

		public LineSegment this[int i]
		{
			get => Lines[i];
			set => Lines[i] = value;
		}

		public void Add(LineSegment lineSegment)
		{
			Lines.Add(lineSegment);
		}

		public void Add(Polyline polyline)
		{
			foreach (var lineSegment in polyline.Lines)
				Add(lineSegment);
		}

		/// <summary>
		/// Each segment is flipped in place, so a segment also used by another polyline changes
		/// there too. For example, (P→Q),(Q→R) becomes (R→Q),(Q→P).
		/// </summary>
		public void Reverse()
		{
			// All lines also need to be reversed, so they're connected from the correct point
			var newLines = new List<LineSegment>();
			for (int i = Lines.Count() - 1; i >= 0; i--)
			{
				Lines[i].Reverse();
				newLines.Add(Lines[i]);
			}
			Lines = newLines;
		}

		public Polyline Copy(float zOffset = 0)
		{
			var newPolyline = new Polyline();

			foreach (var line in Lines)
				newPolyline.Add(new LineSegment(line.a, line.b));

			// Only a positive zOffset is applied. Zero or a negative value keeps the copied
			// segments at their original heights.
			if (zOffset > 0)
				foreach (var line in newPolyline.Lines)
				{
					line.StartPoint().Z += zOffset;
					line.EndPoint().Z += zOffset;
				}
			return newPolyline;
		}

		public void Insert(int index, LineSegment lineSegment)
		{
			Lines.Insert(index, lineSegment);
		}

		public Point3d StartPoint()
		{
			// An empty polyline has no start, so null is returned.
			if (Lines?.Count == 0) return null;
			return Lines[0].a;
		}

		public Point3d EndPoint()
		{
			if (Lines?.Count == 0) return null;
			return Lines[Lines.Count - 1].b;
		}

		public bool IsOpen()
		{
			var startPoint = StartPoint();
			var endPoint = EndPoint();

			// An empty polyline counts as not open, so IsClosed reports it as closed.
			if (startPoint == null || endPoint == null) return false;
			return !startPoint.Equals(endPoint);
		}

		public bool IsClosed()
		{
			// Since this is fully contained within the polyline, the same algorithm can be used
			return !IsOpen();
		}

		/// <summary>
		/// The lines list is used up: segments are removed until it is empty. Every chain in
		/// polylines, including any that were already there, is then reoriented. A null pauseEvent
		/// skips the pause, and a reset event blocks before each new chain.
		/// </summary>
		public static List<Polyline> Aggregate(ManualResetEvent pauseEvent, List<Polyline> polylines, List<LineSegment> lines)
		{
			while (lines.Count > 0)
			{
				pauseEvent?.WaitOne();

				var lineStart = lines[lines.Count - 1];
				lines.RemoveAt(lines.Count - 1);
				// Each chain starts from the last remaining segment. The inner loop makes at most
				// one join per pass and rescans until a pass finds none.
				var newLine = new Polyline(lineStart);

				bool valid;
				do
				{
					valid = false;
					for (int i = lines.Count - 1; i >= 0; i--)
					{
						var line = lines[i];
						// If two chain ends meet start-to-start or end-to-end, a reversed copy of
						// the segment is joined instead, so the chain keeps a single direction.
						if (line.StartPoint().Equals(newLine.StartPoint()))
						{
							newLine.Insert(0, line.GetReverse());
							lines.RemoveAt(i);
							valid = true;
							break;
						}

						if (line.EndPoint().Equals(newLine.EndPoint()))
						{
							newLine.Add(line.GetReverse());
							lines.RemoveAt(i);
							valid = true;
							break;
						}

						if (line.StartPoint().Equals(newLine.EndPoint()))
						{
							newLine.Add(line);
							lines.RemoveAt(i);
							valid = true;
							break;
						}

						if (line.EndPoint().Equals(newLine.StartPoint()))
						{
							newLine.Insert(0, line);
							lines.RemoveAt(i);
							valid = true;
							break;
						}
					}
				} while (valid);

				polylines.Add(newLine);
			}

			// reverse the ones that aren't CCW, so they all run the same way
			foreach (var polyline in polylines.Where(polyline => !polyline.IsPathCCW()))
				polyline.Reverse();

			return polylines;
		}

		/// <summary>
		/// Both ends of every segment go into the list, so shared points appear twice. Those
		/// repeats add zero-width steps, which contribute nothing. Walk the square
		/// (0,0),(1,0),(1,1),(0,1): only the step from (1,1) to (0,1) counts, giving (0-1)*(1+1) =
		/// -2, and a sum below zero means counterclockwise.
		/// </summary>
		private bool IsPathCCW()
		{
			double sum = 0.0;
			var points = new List<Point3d>();
			foreach (var line in Lines)
			{
				points.Add(line.a);
				points.Add(line.b);
			}

			for (int i = 0; i < points.Count; i++)
			{
				var pt1 = points[i];
				var pt2 = points[(i + 1) % points.Count];

				sum += (pt2.X - pt1.X) * (pt2.Y + pt1.Y);
			}
			return sum < 0;
		}

		/// <summary>
		/// Only open chains start a join. For each other chain all four end pairings are offered,
		/// and for the chain itself a start-to-end closing join. The set is then reduced to
		/// shortest joins that do not share ends.
		/// </summary>
		public static ConnectionSet GetMinimumConnectionSet(List<Polyline> polylines)
		{
			var conSet = new ConnectionSet();
			for (int i = 0; i < polylines.Count; i++)
			{
				var firstPolyline = polylines[i];
				if (!firstPolyline.IsClosed())
					for (int j = 0; j < polylines.Count; j++)
					{
						var secondPolyline = polylines[j];
						if (i != j)
						{
							conSet.Add(new Connection(new ConnectionPoint(firstPolyline, true), new ConnectionPoint(secondPolyline, true)));
							conSet.Add(new Connection(new ConnectionPoint(firstPolyline, true), new ConnectionPoint(secondPolyline, false)));
							conSet.Add(new Connection(new ConnectionPoint(firstPolyline, false), new ConnectionPoint(secondPolyline, true)));
							conSet.Add(new Connection(new ConnectionPoint(firstPolyline, false), new ConnectionPoint(secondPolyline, false)));
						}
						else
						{
							conSet.Add(new Connection(new ConnectionPoint(firstPolyline, true), new ConnectionPoint(secondPolyline, false)));
						}
					}
			}
			return conSet.GetMinimumConnectionSet();
		}

		/// <summary>
		/// Unlike the other overload, this one calls pauseEvent without a null check, so a real
		/// event must be supplied. Joins are handled shortest first until none are left.
		/// </summary>
		public static bool Aggregate(ManualResetEvent pauseEvent, List<Polyline> polylines)
		{
			// uses a minimum length set - where each point should only connect to two other points
			var conSet = GetMinimumConnectionSet(polylines);

			do
			{
				pauseEvent.WaitOne();

				var con = conSet.Connections.FirstOrDefault();
				// With an empty set, continue jumps to the loop condition, which is false, so the
				// method falls through to the orientation and closed check.
				if (con == null) continue;

				LineSegment connection;

				if (con.Points.A.Polyline == con.Points.B.Polyline)
				{
					// Joining with itself, the polyline already goes clockwise. Just connect beginning and end of this polyline - the long way around.
					connection = new LineSegment(con.Points.A.Polyline.EndPoint(), con.Points.A.Polyline.StartPoint());
					con.Points.A.Polyline.Add(connection);
				}
				else
				{
					Polyline newPolyline;
					// Each chain is flipped as needed so the chosen ends meet in the middle.
					// Start+start: reversed A, then B. End+end: A, then reversed B. A start with B
					// end: reversed A, then reversed B. A end with B start: A, then B.
					if (con.Points.A.IsStart == con.Points.B.IsStart)
					{
						if (con.Points.A.IsStart)
						{
							// Both start points of the polylines, but one needs to be reversed
							newPolyline = con.Points.A.Polyline.Copy();
							newPolyline.Reverse();
							connection = new LineSegment(newPolyline.EndPoint(), con.Points.B.Polyline.StartPoint());
							newPolyline.Add(connection);
							newPolyline.Add(con.Points.B.Polyline.Copy());
						}
						else
						{
							// Both end points of the polylines, but one needs to be reversed
							newPolyline = new Polyline();
							newPolyline.Add(con.Points.A.Polyline.Copy());
							var reversePolyline = con.Points.B.Polyline.Copy();
							reversePolyline.Reverse();
							connection = new LineSegment(con.Points.A.Polyline.EndPoint(), reversePolyline.StartPoint());
							newPolyline.Add(connection);
							newPolyline.Add(reversePolyline);
						}
					}
					else
					{
						// One start, one end - they're already both going CW
						if (con.Points.A.IsStart)
						{
							newPolyline = con.Points.A.Polyline.Copy();
							newPolyline.Reverse();
							var reverseB = con.Points.B.Polyline.Copy();
							reverseB.Reverse();
							connection = new LineSegment(newPolyline.EndPoint(), reverseB.StartPoint());

							newPolyline.Add(connection);
							newPolyline.Add(reverseB);
						}
						else
						{
							newPolyline = new Polyline();
							newPolyline.Add(con.Points.A.Polyline.Copy());
							connection = new LineSegment(newPolyline.EndPoint(), con.Points.B.Polyline.StartPoint());
							newPolyline.Add(connection);
							newPolyline.Add(con.Points.B.Polyline.Copy());
						}
					}

					// The two source chains are removed by reference and replaced by the merged
					// chain.
					polylines.Add(newPolyline);
					polylines.Remove(con.Points.A.Polyline);
					polylines.Remove(con.Points.B.Polyline);

					// Update the remaining connections so they point to the merged polyline
					foreach (var lineSet in conSet)
					{
						// Any remaining join that touched A now starts at the merged chain's
						// start, and any that touched B now starts at its end, whichever end it
						// named before. Used is cleared, and the set is re-sorted because the
						// lengths have changed.
						if (lineSet != con)
						{
							if (lineSet.Points.A.Polyline == con.Points.A.Polyline) lineSet.Points.A = new ConnectionPoint(newPolyline, true);
							if (lineSet.Points.B.Polyline == con.Points.A.Polyline) lineSet.Points.B = new ConnectionPoint(newPolyline, true);

							if (lineSet.Points.A.Polyline == con.Points.B.Polyline) lineSet.Points.A = new ConnectionPoint(newPolyline, false);
							if (lineSet.Points.B.Polyline == con.Points.B.Polyline) lineSet.Points.B = new ConnectionPoint(newPolyline, false);

							lineSet.Used = false;
						}
					}

					conSet.SortByDistance();
				}

				// The handled join is always dropped, so the set shrinks by one on each pass.
				conSet.Remove(con);
			} while (conSet.Any());

			// The return value is false when some chain is still open, that is, when there were
			// too few joins to close them all.
			foreach (var polyline in polylines.Where(polyline => !polyline.IsPathCCW()))
				polyline.Reverse();

			// Now check that every polyline is closed - if not, there weren't enough connections to close them all
			return polylines.All(polyline => polyline.IsClosed());
		}

		/// <summary>
		/// Builds a vertical wall strip for each segment: two triangles between the segment and a
		/// copy raised by zOffset. For example, segment (0,0,0)→(1,0,0) with zOffset 2 gives
		/// {(0,0,2),(1,0,0),(0,0,0)} and {(0,0,2),(1,0,2),(1,0,0)}.
		/// </summary>
		public static List<Triangle> TriangulatePlanarPolyline(Polyline line, float zOffset)
		{
			var triangles = new List<Triangle>();

			foreach (var lineSegment in line.Lines)
			{
				var startWithOffset = lineSegment.StartPoint().Copy();
				var finishWithOffset = lineSegment.EndPoint().Copy();

				startWithOffset.Z += zOffset;
				finishWithOffset.Z += zOffset;

				// Each triangle is handed a zero vector as its normal.
				var zeroNormalPoint = new Point3d(0, 0, 0);

				var a = new Point3d(startWithOffset.X, startWithOffset.Y, startWithOffset.Z);
				var b = new Point3d(lineSegment.EndPoint().X, lineSegment.EndPoint().Y, lineSegment.EndPoint().Z);
				var c = new Point3d(lineSegment.StartPoint().X, lineSegment.StartPoint().Y, lineSegment.StartPoint().Z);
				var firstTriangle = new Triangle(zeroNormalPoint, new[] { a, b, c });

				var d = new Point3d(finishWithOffset.X, finishWithOffset.Y, finishWithOffset.Z);
				var e = new Point3d(lineSegment.EndPoint().X, lineSegment.EndPoint().Y, lineSegment.EndPoint().Z);
				var secondTriangle = new Triangle(zeroNormalPoint, new[] { a, d, e });

				triangles.Add(firstTriangle);
				triangles.Add(secondTriangle);
			}

			return triangles;
		}

		/// <summary>
		/// The lines count as parallel when their XY slopes differ by at most 0.01. The quad line1
		/// start, line1 end, line2 end, line2 start is split along the diagonal from line1 start to
		/// line2 end.
		/// </summary>
		public static List<Triangle> TriangulateParallelPolylines(LineSegment line1, LineSegment line2)
		{
			var gradX = (line1.EndPoint().Y - line1.StartPoint().Y) / (line1.EndPoint().X - line1.StartPoint().X);
			var gradX2 = (line2.EndPoint().Y - line2.StartPoint().Y) / (line2.EndPoint().X - line2.StartPoint().X);
			if (Math.Abs(gradX - gradX2) > 0.01)
				throw new InvalidOperationException("The lines passed must be parallel");

			var triangles = new List<Triangle>();
			var zeroNormalPoint = new Point3d(0, 0, 0);
			var a = new Point3d(line1.StartPoint().X, line1.StartPoint().Y, line1.StartPoint().Z);
			var b = new Point3d(line1.EndPoint().X, line1.EndPoint().Y, line1.EndPoint().Z);
			var c = new Point3d(line2.EndPoint().X, line2.EndPoint().Y, line2.EndPoint().Z);
			var d = new Point3d(line2.StartPoint().X, line2.StartPoint().Y, line2.StartPoint().Z);
			var firstTriangle = new Triangle(zeroNormalPoint, new[] { a, b, c });
			var secondTriangle = new Triangle(zeroNormalPoint, new[] { d, a, c });

			triangles.Add(firstTriangle);
			triangles.Add(secondTriangle);
			return triangles;
		}

		/// <summary>
		/// Returns true as soon as any one endpoint of other lies inside, not only when all of them
		/// do. An empty other returns false.
		/// </summary>
		public bool Contains2D(Polyline other)
		{
			foreach (var otherLine in other.Lines)
			{
				if (Contains2D(otherLine.StartPoint())) return true;
				if (Contains2D(otherLine.EndPoint())) return true;
			}
			return false;
		}

		/// <summary>
		/// The test casts a ray toward +Y and counts the segments it crosses above the point. The
		/// half-open X range counts a shared vertex only once and skips vertical segments, which
		/// also avoids dividing by zero. For the unit square and the point (0.5,0.5), only the top
		/// edge is crossed, so the point is inside.
		/// </summary>
		public bool Contains2D(Point3d point)
		{
			bool inside = false;
			// use a ray from the point (works for both inner and outer polylines) and for each line it crosses toggle a flag to see if it's inside
			foreach (var line in Lines)
			{
				if (line.StartPoint().X <= point.X && point.X < line.EndPoint().X ||
					line.EndPoint().X <= point.X && point.X < line.StartPoint().X)
				{
					if (point.Y < (line.EndPoint().Y - line.StartPoint().Y) * (point.X - line.StartPoint().X) / (line.EndPoint().X - line.StartPoint().X) + line.StartPoint().Y)
						inside = !inside;
				}
			}
			return inside;
		}
	}
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using log4net;

namespace CALBETOR.Core.Geometry
{
    //
    // Defines a line segment given the start and end points.
    //
    public class LineSegment
    {
        // Logger object for the class.
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Fixed seed, so the same sequence of Ids is handed out on every run; Ids are truncated to
        /// ushort and are not guaranteed unique.
        /// </summary>
        private static readonly Random _idGenerator = new Random(12345);

        /// <summary>
        /// Two segments count as collinear when their angles differ by less than this, or by less
        /// than this from a half turn.
        /// </summary>
        private static readonly double LinearToleranceRadians = 0.0523598776;   // Which corresponds to 3 degrees

        // Fields.
        private Point3d _a;
        private Point3d _b;
        /// <summary>
        /// Cached Atan2 result; any change to a or b must go through the property setters so the
        /// cache is cleared.
        /// </summary>
        private double? _angle;     // Last time the angle was computed for this line segment, or null if  it doesn't need to be re-computed.

        /// <summary>
        /// Random.Next can exceed 65535, so the cast keeps only the low 16 bits and two segments
        /// may share an Id.
        /// </summary>
        public ushort Id { get; } = (ushort)_idGenerator.Next();

        public Point3d a
        {
            get
            {
                return _a;
            }
            set
            {
                _a = value;
                // Clears the cached angle so Angle is recomputed from the new point.
                _angle = null;
            }
        }
        public Point3d b
        {
            get
            {
                return _b;
            }
            set
            {
                _b = value;
                _angle = null;
            }
        }

        // Angle from polar coordinates of the points x,y,.
        public double Angle
        {
            get
            {
                if (_angle == null)
                {
                    // Range is -pi to pi, measured in the XY plane only; Z is ignored. For a=(0,0)
                    // and b=(0,1) this gives pi/2.
                    _angle = Math.Atan2(b.Y - a.Y, b.X - a.X);
                }
                return (double)_angle;
            }
        }

        // Constructors.
        public LineSegment() { }
        /// <summary>
        /// Both points are required here; the parameterless constructor leaves a and b unset.
        /// </summary>
        public LineSegment(Point3d ptA, Point3d ptB)
        {
            if (ptA == null)
            {
                throw new Exception("Point A cannot be null!");
            }
            if (ptB == null)
            {
                throw new Exception("Point B cannot be null!");
            }

            a = ptA;
            b = ptB;
        }

        // Returns starting point of the line segment, marked by a.
        public Point3d StartPoint() => a;

        // Returns ending point of the line segment, marked by b.
        public Point3d EndPoint() => b;

        // Returns a string representing the points of the line segment.
        public override string ToString() => $"{a} {b}";

        // Accesses the points of the line segment from index [0..1].
        public Point3d this[int i]
        {
            get
            {
                switch (i)
                {
                    case 0:
                        return a;
                    case 1:
                        return b;
                    default:
                        // Any index other than 0 or 1 reads as Point3d.InvalidPoint rather than
                        // throwing; writes to such an index are silently ignored.
                        return Point3d.InvalidPoint;
                }
            }
            set
            {
                switch (i)
                {
                    case 0:
                        a = value;
                        break;
                    case 1:
                        b = value;
                        break;
                }
            }
        }

        /// <summary>
        /// Treats opposite directions as parallel too: angles of 0 and pi both pass, so the
        /// segments may point either way.
        /// </summary>
        private static bool AnglesWithinLinearTolerance(double a, double b)
        {
            var angleDifference = Math.Abs(a - b) % MathNet.Numerics.Constants.Pi;
            return angleDifference < LinearToleranceRadians || Math.Abs(angleDifference - MathNet.Numerics.Constants.Pi) < LinearToleranceRadians;
        }

        /// <summary>
        /// Extends this segment in place with l when the two are near collinear and share a
        /// near-coincident endpoint; l itself is not changed. Returns false when nothing was
        /// joined.
        /// </summary>
        public bool LinearJoin(LineSegment l)
        {
            // Check to see if this line is within tolerance of l's angle.
            if (!AnglesWithinLinearTolerance(Angle, l.Angle))
                return false;

            // Look to find the closest point between the two lines, which will allow us to reasonably join them.  For example it is
            // likely that l.a will be very close to this.b, but this.a may be a good choice as well under certain conditions.  Therefore
            // we do this check to try to find the closest pair of points between the two line segments.
            var combinations = new double[]
            {
            b.DistanceSqr(l.a),
            b.DistanceSqr(l.b),
            a.DistanceSqr(l.a),
            a.DistanceSqr(l.b)
            };
            // Pairs at squared distance 1e-6 or more never join, so this is both the join
            // threshold and the starting minimum.
            var minimumDistance = (double)1e-6f;  // Greater than zero so we don't replace this.b with l.a or l.b when they are coincident.
            var minimumDistanceIndex = -1;
            for (var i = 0; i < 4; i++)
            {
                if (combinations[i] < minimumDistance)
                {
                    minimumDistance = combinations[i];
                    minimumDistanceIndex = i;
                }
            }

            // This can happen if two lines are coincident, it is important to not return true in this case.
            if (minimumDistanceIndex == -1)
                return false;

            // Given the closest points between the two lines, join the two lines by replacing one endpoint of the first line with the other
            // endpoint of the second.  (The other two points must similarly be close.)
            switch (minimumDistanceIndex)
            {
                // Each case keeps the far endpoint of l: when this.b touches l.a, this.b becomes
                // l.b, and so on.
                case 0: b = l.b; break;
                case 1: b = l.a; break;
                case 2: a = l.b; break;
                case 3: a = l.a; break;
            }

            // Return true to indicate a join was made.
            return true;
        }

        /// <summary>
        /// Puts the endpoint with the smaller X first, breaking ties on Y, so equivalent segments
        /// compare in a fixed direction.
        /// </summary>
        public void OrderByX()
        {
            if (b.X < a.X || (b.X == a.X && b.Y < a.Y))
            {
                var temp = b;
                b = a;
                a = temp;
            }
        }

        // Return a new LineSegment which is the reverse of this line (swap a and b).
        public LineSegment GetReverse() => new LineSegment(b, a);

        // Reverse the direction of this line (swap a and b).
        public void Reverse()
        {
            var temp = b;
            b = a;
            a = temp;
        }

        /// <summary>
        /// Joins every later segment it can into an earlier one and removes it. j runs downward so
        /// RemoveAt does not shift the indices still to be visited; a segment grown by a join is
        /// only tested against the lines after it in that same pass.
        /// </summary>
        public static void LinearJoin(ref List<LineSegment> lines)
        {
            for (int i = 0; i < lines.Count; i++)
            {
                for (int j = lines.Count - 1; j > i; j--)
                {
                    if (lines[i].LinearJoin(lines[j]))
                        lines.RemoveAt(j);
                }
            }
        }

        // Returns a point X% of the way along the line.
        public Point3d PointAtPercentage(float percentage)
        {
            // Values outside 0..1 clamp to the endpoints instead of extrapolating.
            if (percentage <= 0) return StartPoint();
            if (percentage >= 1) return EndPoint();

            float newX = StartPoint().X + percentage * (EndPoint().X - StartPoint().X);
            float newY = StartPoint().Y + percentage * (EndPoint().Y - StartPoint().Y);
            float newZ = StartPoint().Z + percentage * (EndPoint().Z - StartPoint().Z);

            return new Point3d(newX, newY, newZ);
        }

        // Returns the length of the line segment.
        public double Length() => EndPoint().Distance(StartPoint());

        // Returns the length of the line segment squared.
        public double LengthSquared() => EndPoint().DistanceSqr(StartPoint());

        // Returns the length of the line segment squared in 2D.
        public double LengthSquared2d() => EndPoint().DistanceSqr2d(StartPoint());

        /// <summary>
        /// Walks the given distance from a toward b, clamped to the segment. For a length-10
        /// segment, 2.5 maps to 0.25 of the way.
        /// </summary>
        public Point3d PointAtLength(double length)
        {
            var segmentLength = Length();

            if (length <= 0) return StartPoint();
            if (length >= segmentLength) return EndPoint();
            // Computed in float, so positions along very long segments lose precision.
            return PointAtPercentage((float)(length / segmentLength));
        }

        // Finds the one or two points of intersection between a circle and a line.
        public int Find2DCircleIntersections(Point3d circleCenter, float circleRadius, out Point3d intersection1, out Point3d intersection2, out bool startInCircle, out bool endInCircle)
        {
            // See http://mathworld.wolfram.com/Circle-LineIntersection.html

            // We want to use relative vectors, not absolute coordinates.
            var d_x = EndPoint().X - StartPoint().X;
            // Works in XY only; the returned points take the circle center's Z.
            var d_y = EndPoint().Y - StartPoint().Y;
            var d_r_squared = d_x * d_x + d_y * d_y;

            // Adjust our circle center to the origin for now, so we can use relative coordinates.
            var adjusted_x1 = (StartPoint().X) - circleCenter.X;
            var adjusted_y1 = (StartPoint().Y) - circleCenter.Y;

            // Equation for a circle centered at the origin:
            // 
            // x ^ 2 + y ^ 2 = r ^ 2
            //
            // Equation for a line intersecting with the circle from a point (x1, y1) in this case, is:
            //
            //  x = x1 + dx * t
            //  y = y1 + dy * t
            //
            // We can plug this into the circle's equation as a system of equations to get the basis for the abc
            // formula which we will solve for 't'.
            var a = d_r_squared;
            // Coefficients of a*t^2 + b*t + c = 0, where t=0 is the start point and t=1 the end
            // point.
            var b = 2 * (d_x * adjusted_x1 + d_y * adjusted_y1);
            var c = (adjusted_x1 * adjusted_x1 + adjusted_y1 * adjusted_y1) - circleRadius * circleRadius;

            // The discriminant tells us the number of intersection points, which is either zero, one, or two.
            var discriminant = b * b - 4 * a * c;

            // These factors tell us if the line intersection is occurring inside the line segment or outside of it.
            startInCircle = false;
            endInCircle = false;

            // There is no intersection there, short-circuit.
            if (a <= 0.001f || discriminant < 0)
            {
                intersection1 = null;
                intersection2 = null;
                return 0;
            }
            // If the discriminant is zero, then there is one intersection.
            else if (discriminant == 0)
            {
                // A tangent touch; t is not checked against 0..1, so the point may lie beyond the
                // segment.
                var t = -b / (2 * a);

                intersection1 = new Point3d(StartPoint().X + t * (d_x), StartPoint().Y + t * (d_y), circleCenter.Z);
                intersection2 = null;

                startInCircle = true;
                endInCircle = false;
                return 1;
            }
            // If the discriminant is greater than zero, there are two intersections.
            else
            {
                var tempBoundCalc = Math.Sqrt(discriminant);
                // t1 takes the plus root, so t1 >= t2 whenever a > 0; only roots inside 0..1 yield
                // points.
                var t1 = (float)((-b + tempBoundCalc) / (2 * a));
                var t2 = (float)((-b - tempBoundCalc) / (2 * a));

                // A root outside 0..1 is a hit on the extended line and is dropped, leaving its
                // intersection null.
                var t1Bounded = t1 >= 0 && t1 <= 1;
                var t2Bounded = t2 >= 0 && t2 <= 1;

                var intersectionCount = 0;

                intersection1 = null;
                intersection2 = null;
                if (t1Bounded)
                {
                    // These flags report which of the two roots fell on the segment, not whether
                    // an endpoint lies inside the circle.
                    startInCircle = true;
                    intersection1 = new Point3d(StartPoint().X + t1 * (d_x), StartPoint().Y + t1 * (d_y), circleCenter.Z);
                    ++intersectionCount;
                }
                if (t2Bounded)
                {
                    endInCircle = true;
                    intersection2 = new Point3d(StartPoint().X + t2 * (d_x), StartPoint().Y + t2 * (d_y), circleCenter.Z);
                    ++intersectionCount;
                }
                return intersectionCount;
            }
        }

        // Finds the one or two points of intersection between a circle and a line, and returns the closest to the start point.  May return null.
        public Point3d FindClosest2DCircleIntersections(Point3d circleCenter, float circleRadius)
        {
            // With one hit from the two-root branch only intersection2 may be set, hence both are
            // checked.
            switch (Find2DCircleIntersections(circleCenter, circleRadius, out Point3d intersection1, out Point3d intersection2, out bool startInCircle, out bool endInCircle))
            {
                case 1:
                    if (intersection1 != null) return intersection1;
                    else if (intersection2 != null) return intersection2;
                    else break;
                case 2:
                    return intersection1.DistanceSqr2d(StartPoint()) < intersection2.DistanceSqr2d(StartPoint()) ? intersection1 : intersection2;
            }

            // No hit return null.
            return null;
        }

        // May be better examined:  https://math.stackexchange.com/questions/1473678/point-to-line-segment-distance-2d
        public double MinimumDistanceSquaredToPoint(double pointX, double pointY)
        {
            // Distance is to the infinite line through a and b, since t is not clamped to 0..1; l2
            // is zero for a segment with no XY length.
            float l2 = (b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y);
            double t = ((pointX - a.X) * (b.X - a.X) + (pointY - a.Y) * (b.Y - a.Y)) / l2;
            double projectionX = a.X + t * (b.X - a.X);
            double projectionY = a.Y + t * (b.Y - a.Y);
            return (projectionX - pointX) * (projectionX - pointX) + (projectionY - pointY) * (projectionY - pointY);
        }

        // Finds the point at which two lines intersect or returns null.  Does not take into account the length of the lines.
        public Point3d Find2DLineIntersection(LineSegment lineSegment)
        {
            // http://en.wikipedia.org/wiki/Line-line_intersection
            // This line is made from points (p1, p2) and lineSegment by points (p3, p4).

            var A1 = EndPoint().Y - StartPoint().Y;
            // Each line is written as A*x + B*y = C; the determinant is zero for parallel or
            // coincident lines.
            var B1 = StartPoint().X - EndPoint().X;
            var C1 = A1 * StartPoint().X + B1 * StartPoint().Y;

            var A2 = lineSegment.EndPoint().Y - lineSegment.StartPoint().Y;
            var B2 = lineSegment.StartPoint().X - lineSegment.EndPoint().X;
            var C2 = A2 * lineSegment.StartPoint().X + B2 * lineSegment.StartPoint().Y;

            var determinant = A1 * B2 - A2 * B1;

            if (determinant == 0)
            {
                // The lines are parallel and don't intersect.
                return null;
            }

            // X = B2C1 - B1C2 / determinant, but if B1 == 0 or B2 == 0 then we can still get a valid result.
            var intersectX = B1 == 0 ? StartPoint().X : ((B2*C1) - (B1*C2)) / determinant;

            // Y = A1C2 - A2C1 / determinant, but if A1 == 0 or A2 == 0 then we can still get a valid result.
            var intersectY = A1 == 0 ? StartPoint().Y : ((A1*C2) - (A2*C1)) / determinant;

            // Z is always 0 in the result, whatever the input Z values.
            return new Point3d(intersectX, intersectY, 0);
        }

        // Returns point at which the two line segments meet, or null if they don't meet.
        public Point3d Find2DLineSegmentIntersection(LineSegment lineSegment)
        {
            var intersection = Find2DLineIntersection(lineSegment);

            // The null checks come after Find2DLineIntersection has already used both segments, so
            // they only guard the bounds test below.
            if (intersection == null || StartPoint() == null || EndPoint() == null || lineSegment == null || lineSegment.StartPoint() == null || lineSegment.EndPoint() == null) return null;

            // The point must lie inside both segments' XY bounding boxes, inclusive, to count as
            // on both segments.
            if ((Math.Min(StartPoint().X, EndPoint().X) <= intersection.X) && (intersection.X <= Math.Max(StartPoint().X, EndPoint().X))
                && (Math.Min(StartPoint().Y, EndPoint().Y) <= intersection.Y) && (intersection.Y <= Math.Max(StartPoint().Y, EndPoint().Y))
                && (Math.Min(lineSegment.StartPoint().X, lineSegment.EndPoint().X) <= intersection.X) && (intersection.X <= Math.Max(lineSegment.StartPoint().X, lineSegment.EndPoint().X))
                && (Math.Min(lineSegment.StartPoint().Y, lineSegment.EndPoint().Y) <= intersection.Y) && (intersection.Y <= Math.Max(lineSegment.StartPoint().Y, lineSegment.EndPoint().Y)))
            {
                return intersection;
            }
            else
                return null;
        }

        #region Closest Points Between Two Lines

        // https://forum.unity.com/threads/finding-the-closest-point-to-a-line.340058/
        public static LineSegment DistanceBetweenLines(LineSegment l1, LineSegment l2)
        {
            // Return null if either line has length zero.
            if (l1.a == l1.b || l2.a == l2.b) return null;

            // Sets up two linear equations in the parameters t and v of the closest points on the
            // two infinite lines, then solves them by elimination.
            var po1 = l1.a;
            var pu1 = l1.b;
            var po2 = l2.a;
            var pu2 = l2.b;
        
            var u1 = pu1 - po1;
            var u2 = pu2 - po2;
            var u1u2 = u1.X * u2.X + u1.Y * u2.Y + u1.Z * u2.Z;
            var nu1u1 = -Math.Pow(u1.X, 2) - Math.Pow(u1.Y, 2) - Math.Pow(u1.Z, 2);
            var po1po2u1 = u1.X * po2.X - u1.X * po1.X + u1.Y * po2.Y - u1.Y * po1.Y + u1.Z * po2.Z - u1.Z * po1.Z;
            var nu2u2 = Math.Pow(u2.X, 2) + Math.Pow(u2.Y, 2) + Math.Pow(u2.Z, 2);
            var nu1u2 = -(u1.X * u2.X) - u1.Y * u2.Y - u1.Z * u2.Z;
            var nu2po2po1 = u2.X * po2.X - u2.X * po1.X + u2.Y * po2.Y - u2.Y * po1.Y + u2.Z * po2.Z - u2.Z * po1.Z;

            var matrix = new double[,] {{
                    u1u2,
                    nu1u1,
                    -po1po2u1
                }, {
                    nu2u2,
                    nu1u2,
                    -nu2po2po1
                }
            };

            // Two equations with the right-hand side in column N.
            var N = matrix.GetUpperBound(0) + 1;

            for (var j = 0; j + 1 < N; j++)
            {
                // Swaps in a lower row with a non-zero entry so the pivot is usable; if none
                // exists the system has no unique solution.
                if (matrix[j, j] == 0)
                {
                    var i = j + 1;
                    for (; i < N; i++)
                    {
                        if (matrix[i, j] != 0)
                            break;
                    }
                    if (matrix[i, j] != 0)
                    {
                        var y = new double[N + 1];
                        for (int k = 0; k < N + 1; k++)
                        {
                            y[k] = matrix[i, k];
                            matrix[i, k] = matrix[j, k];
                            matrix[j, k] = y[k];
                        }
                    }
                    else
                    {
                        return null; // No unique solution exists.
                    }
                }
            }

            // Forward elimination by cross-multiplying rows, which avoids division until
            // back-substitution.
            for (var k = 0; k + 1 < N; k++)
            {
                for (var i = k + 1; i < N; i++)
                {
                    var t1 = matrix[k, k];
                    var t2 = matrix[i, k];
                    for (var j = 0; j < N + 1; j++)
                    {
                        matrix[i, j] = (matrix[i, j] * t1) - (matrix[k, j] * t2);
                    }
                }
            }

            // Back-substitution; a zero pivot here means the lines are parallel.
            for (var i = N - 1; i >= 0; i--)
            {
                var t1 = matrix[i, i];
                if (t1 == 0) return null; // No unique solution exists.

                for (int j = 0; j < N + 1; j++)
                {
                    matrix[i, j] /= t1;
                }
                for (var j = 0; j < i; j++)
                {
                    matrix[j, N] -= (matrix[j, i] * matrix[i, N]);
                    matrix[j, i] = 0;
                }
            }

            // Column 2 holds the solved values after back-substitution.
            var t = matrix[0, 2];
            var v = matrix[1, 2];
            var pc1 = new Point3d
            {
                X = (float)(po1.X + v * u1.X),
                Y = (float)(po1.Y + v * u1.Y),
                Z = (float)(po1.Z + v * u1.Z),
            };
            var pc2 = new Point3d
            {
                X = (float)(po2.X + t * u2.X),
                Y = (float)(po2.Y + t * u2.Y),
                Z = (float)(po2.Z + t * u2.Z),
            };

            // Clamping is per axis to each segment's bounding box, which keeps the points inside
            // the box but not necessarily on the segment.
            var cp1 = ClampPointToLine(pc1, l1);
            var cp2 = ClampPointToLine(pc2, l2);
            return new LineSegment(cp1, cp2);
        }

        /// <summary>
        /// Returns the shortest non-zero-length link from an endpoint of one segment to its
        /// projection on the other, or null when either segment has zero length or every link has
        /// zero length.
        /// </summary>
        public LineSegment FindShortestConnectingSegment(LineSegment other)
        {
            if (LengthSquared() == 0 || other.LengthSquared() == 0)
            {
                return null;
            }

            // Find the shortest segment of the four that the projections form.
            return
                new LineSegment[] {
                new LineSegment(a, other.ProjectPoint2D(a) ?? a),
                new LineSegment(b, other.ProjectPoint2D(b) ?? b),
                new LineSegment(ProjectPoint2D(other.a) ?? other.a, other.a),
                new LineSegment(ProjectPoint2D(other.b) ?? other.b, other.b),
                }
                .Where(s => s.LengthSquared() > 0) // Excludes zero-length link segments.
                .OrderBy(s => s.LengthSquared())
                .FirstOrDefault();
        }

        /// <summary>
        /// Projects in XY and keeps the input point's Z; outside the segment it returns a copy of
        /// the nearer endpoint instead.
        /// </summary>
        private Point3d ProjectPoint2D(Point3d point)
        {
            if (Length() == 0)
            {
                return null;
            }

            // Ignore Z for projection calculations, we'll use from one to determine the other, since they're parallel.
            var a = StartPoint();
            var b = EndPoint();
            var x1 = a.X;
            var y1 = a.Y;
            var x2 = b.X;
            var y2 = b.Y;
            var x3 = point.X;
            var y3 = point.Y;

            // u is the fraction along the segment: 0 at the start point, 1 at the end point.
            var u = (((x3 - x1) * (x2 - x1)) + ((y3 - y1) * (y2 - y1))) / LengthSquared2d();

            if (u < 0 || u > 1)
            {
                // The point projects outside of the line, so pick whichever endpoint is closest.
                return a.DistanceSqr2d(point) < b.DistanceSqr2d(point)
                    ? new Point3d(a.X, a.Y, a.Z)
                    : new Point3d(b.X, b.Y, b.Z);
            }

            var result = new Point3d(x1 + (u * (x2 - x1)), y1 + (u * (y2 - y1)), point.Z);
            return result;
        }

        /// <summary>
        /// Same solve as DistanceBetweenLines using only X and Y; both result points take l1.a's Z.
        /// </summary>
        public static LineSegment DistanceBetweenLines2D(LineSegment l1, LineSegment l2)
        {
            // Return null if either line has length zero.
            if (l1.a == l1.b || l2.a == l2.b) return null;

            var po1 = l1.a;
            var pu1 = l1.b;
            var po2 = l2.a;
            var pu2 = l2.b;

            var u1 = pu1 - po1;
            var u2 = pu2 - po2;
            var u1u2 = u1.X * u2.X + u1.Y * u2.Y;
            var nu1u1 = -Math.Pow(u1.X, 2) - Math.Pow(u1.Y, 2);
            var po1po2u1 = u1.X * po2.X - u1.X * po1.X + u1.Y * po2.Y - u1.Y * po1.Y;
            var nu2u2 = Math.Pow(u2.X, 2) + Math.Pow(u2.Y, 2);
            var nu1u2 = -(u1.X * u2.X) - u1.Y * u2.Y;
            var nu2po2po1 = u2.X * po2.X - u2.X * po1.X + u2.Y * po2.Y - u2.Y * po1.Y;

            var matrix = new double[,] {{
                    u1u2,
                    nu1u1,
                    -po1po2u1
                }, {
                    nu2u2,
                    nu1u2,
                    -nu2po2po1
                }
            };

            var N = matrix.GetUpperBound(0) + 1;

            for (var j = 0; j + 1 < N; j++)
            {
                if (matrix[j, j] == 0)
                {
                    var i = j + 1;
                    for (; i < N; i++)
                    {
                        if (matrix[i, j] != 0)
                            break;
                    }
                    if (matrix[i, j] != 0)
                    {
                        var y = new double[N + 1];
                        for (int k = 0; k < N + 1; k++)
                        {
                            y[k] = matrix[i, k];
                            matrix[i, k] = matrix[j, k];
                            matrix[j, k] = y[k];
                        }
                    }
                    else
                    {
                        return null; // No unique solution exists.
                    }
                }
            }

            for (var k = 0; k + 1 < N; k++)
            {
                for (var i = k + 1; i < N; i++)
                {
                    var t1 = matrix[k, k];
                    var t2 = matrix[i, k];
                    for (var j = 0; j < N + 1; j++)
                    {
                        matrix[i, j] = (matrix[i, j] * t1) - (matrix[k, j] * t2);
                    }
                }
            }

            for (var i = N - 1; i >= 0; i--)
            {
                var t1 = matrix[i, i];
                if (t1 == 0) return null; // No unique solution exists.

                for (int j = 0; j < N + 1; j++)
                {
                    matrix[i, j] /= t1;
                }
                for (var j = 0; j < i; j++)
                {
                    matrix[j, N] -= (matrix[j, i] * matrix[i, N]);
                    matrix[j, i] = 0;
                }
            }

            var t = matrix[0, 2];
            var v = matrix[1, 2];
            var pc1 = new Point3d
            {
                X = (float)(po1.X + v * u1.X),
                Y = (float)(po1.Y + v * u1.Y),
                Z = l1.a.Z,
            };
            var pc2 = new Point3d
            {
                X = (float)(po2.X + t * u2.X),
                Y = (float)(po2.Y + t * u2.Y),
                Z = l1.a.Z
            };

            var cp1 = ClampPointToLine2D(pc1, l1);
            var cp2 = ClampPointToLine2D(pc2, l2);
            return new LineSegment(cp1, cp2);
        }

        /// <summary>
        /// Clamps each coordinate independently into the segment's bounding box.
        /// </summary>
        public static Point3d ClampPointToLine(Point3d pointToClamp, LineSegment lineToClampTo)
        {
            double minX, minY, minZ;
            double maxX, maxY, maxZ;

            if (lineToClampTo.a.X <= lineToClampTo.b.X) { minX = lineToClampTo.a.X; maxX = lineToClampTo.b.X; }
            else { minX = lineToClampTo.b.X; maxX = lineToClampTo.a.X; }

            if (lineToClampTo.a.Y <= lineToClampTo.b.Y) { minY = lineToClampTo.a.Y; maxY = lineToClampTo.b.Y; }
            else { minY = lineToClampTo.b.Y; maxY = lineToClampTo.a.Y; }

            if (lineToClampTo.a.Z <= lineToClampTo.b.Z) { minZ = lineToClampTo.a.Z; maxZ = lineToClampTo.b.Z; }
            else { minZ = lineToClampTo.b.Z; maxZ = lineToClampTo.a.Z; }

            var result = new Point3d(
                pointToClamp.X < minX ? (float)minX : (pointToClamp.X > maxX ? (float)maxX : pointToClamp.X),
                pointToClamp.Y < minY ? (float)minY : (pointToClamp.Y > maxY ? (float)maxY : pointToClamp.Y),
                pointToClamp.Z < minZ ? (float)minZ : (pointToClamp.Z > maxZ ? (float)maxZ : pointToClamp.Z)
            );
            return result;
        }

        /// <summary>
        /// Currently identical to ClampPointToLine, including Z.
        /// </summary>
        public static Point3d ClampPointToLine2D(Point3d pointToClamp, LineSegment lineToClampTo)
        {
            double minX, minY, minZ;
            double maxX, maxY, maxZ;

            if (lineToClampTo.a.X <= lineToClampTo.b.X) { minX = lineToClampTo.a.X; maxX = lineToClampTo.b.X; }
            else { minX = lineToClampTo.b.X; maxX = lineToClampTo.a.X; }

            if (lineToClampTo.a.Y <= lineToClampTo.b.Y) { minY = lineToClampTo.a.Y; maxY = lineToClampTo.b.Y; }
            else { minY = lineToClampTo.b.Y; maxY = lineToClampTo.a.Y; }

            if (lineToClampTo.a.Z <= lineToClampTo.b.Z) { minZ = lineToClampTo.a.Z; maxZ = lineToClampTo.b.Z; }
            else { minZ = lineToClampTo.b.Z; maxZ = lineToClampTo.a.Z; }

            var result = new Point3d(
                pointToClamp.X < minX ? (float)minX : (pointToClamp.X > maxX ? (float)maxX : pointToClamp.X),
                pointToClamp.Y < minY ? (float)minY : (pointToClamp.Y > maxY ? (float)maxY : pointToClamp.Y),
                pointToClamp.Z < minZ ? (float)minZ : (pointToClamp.Z > maxZ ? (float)maxZ : pointToClamp.Z)
            );
            return result;
        }
        #endregion

        #region Bounding Box Routines

        /// <summary>
        /// Builds a segment of half-length `length`, centred on the origin and perpendicular to
        /// this one in XY. It is an offset, not a position; false when a equals b.
        /// </summary>
        public bool Find2DTangentLine(double length, out LineSegment tangentLine)
        {
            tangentLine = null;

            if (b.Equals(a))
                return false;

            var ab = b - a;
            var distance = Math.Sqrt(ab.X * ab.X + ab.Y * ab.Y);
            // Scales the XY direction to the requested length. For ab=(3,4) and length 10 this
            // gives (6,8).
            ab = ab * length / distance;

            var topPoint = new Point3d(-ab.Y, ab.X, b.Z);
            var bottomPoint = new Point3d(ab.Y, -ab.X, b.Z);
            tangentLine = new LineSegment(topPoint, bottomPoint);
            return true;
        }

        /// <summary>
        /// Builds the four edges of a rectangle around this segment, padded by bias on each side,
        /// by adding the perpendicular offset to each endpoint.
        /// </summary>
        public bool Find2DBoundingBox(double bias, out List<LineSegment> box)
        {
            box = null;
            LineSegment tangentLine = null;
            if (!Find2DTangentLine(bias, out tangentLine))
                return false;

            // Adding offsets also adds b.Z from the tangent points onto each corner's Z.
            var lA = a + tangentLine.a;
            var lB = a + tangentLine.b;
            var lC = b + tangentLine.a;
            var lD = b + tangentLine.b;

            box = new List<LineSegment> {
                new LineSegment(lA, lB),
                new LineSegment(lB, lD),
                new LineSegment(lD, lC),
                new LineSegment(lC, lA),
            };
            return true;
        }
        #endregion
    }
}

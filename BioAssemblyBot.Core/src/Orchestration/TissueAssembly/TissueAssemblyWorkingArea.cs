/*
 * Holds an axis-aligned box given by a minimum and a maximum corner and tests points against it,
 * either reporting every violated bound in one RobotException or returning a plain boolean. Bounds
 * are inclusive, so a coordinate equal to a min or max value counts as inside.
 */
using CALBETOR.Core.Geometry;
using Calbetor.Data.Pipette.ToolPath;
using System.Text;

namespace BioAssemblyBot.Core.Orchestration.TissueAssembly
{
    public sealed class TissueAssemblyWorkingArea
    {
        /// <summary>
        /// Each axis is compared on its own; nothing checks that min is below max, so a min above
        /// max on any axis makes every point outside.
        /// </summary>
        private readonly Point3d _minPoint;
        private readonly Point3d _maxPoint;


        public TissueAssemblyWorkingArea(Point3d minPoint, Point3d maxPoint)
        {
            _minPoint = minPoint;
            _maxPoint = maxPoint;
        }


        public override string ToString()
        {
            return
                $"MIN: X={_minPoint.X}, Y={_minPoint.Y}, Z={_minPoint.Z}   " +
                $"MAX: X={_maxPoint.X}, Y={_maxPoint.Y}, Z={_maxPoint.Z}";
        }


        /// <summary>
        /// Collects every violated bound before throwing, one line per bound; for min (0,0,0), max
        /// (100,100,50) and point (120,50,-5) the message has two lines, X above 100 and Z below 0.
        /// </summary>
        public void ThrowIfOutside(Point3d position)
        {
            bool isOutisde = false;
            StringBuilder sb = new StringBuilder();

            if (position.X < _minPoint.X)
            {
                isOutisde = true;
                sb.AppendLine($"Load/unload point X={position.X} mm is outside allowed area X={_minPoint.X} mm!");
            }

            if (position.X > _maxPoint.X)
            {
                isOutisde = true;
                sb.AppendLine($"Load/unload point X={position.X} mm is outside allowed area X={_maxPoint.X} mm!");
            }


            if (position.Y < _minPoint.Y)
            {
                isOutisde = true;
                sb.AppendLine($"Load/unload point Y={position.Y} mm is outside allowed area Y={_minPoint.Y} mm!");
            }

            if (position.Y > _maxPoint.Y)
            {
                isOutisde = true;
                sb.AppendLine($"Load/unload point Y={position.Y} mm is outside allowed area Y={_maxPoint.Y} mm!");
            }


            if (position.Z < _minPoint.Z)
            {
                isOutisde = true;
                sb.AppendLine($"Load/unload point Z={position.Z} mm is outside allowed area Z={_minPoint.Z} mm!");
            }

            if (position.Z > _maxPoint.Z)
            {
                isOutisde = true;
                sb.AppendLine($"Load/unload point Z={position.Z} mm is outside allowed area Z={_maxPoint.Z} mm!");
            }

            if (isOutisde)
                throw new RobotException(sb.ToString());
        }


        /// <summary>
        /// Stops at the first violated bound and reports only whether one exists, for callers that
        /// need no message.
        /// </summary>
        public bool IsOutside(Point3d position)
        {
            if (position.X < _minPoint.X)
                return true;

            if (position.X > _maxPoint.X)
                return true;


            if (position.Y < _minPoint.Y)
                return true;

            if (position.Y > _maxPoint.Y)
                return true;


            if (position.Z < _minPoint.Z)
                return true;

            if (position.Z > _maxPoint.Z)
                return true;

            return false;
        }
    }
}

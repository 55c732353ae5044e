/*
 * Shared base for G-code generators. Subclasses write their commands into a StringBuilder between
 * GenerateBeginScript and GenerateEndScript, then turn the text into one string per line with
 * ConvertToGCodeList. GetZValueOffset estimates stage height under a point from probed stage
 * points.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CALBETOR.Core.Geometry;

namespace BioAssemblyBot.Printing.GCode {
    public abstract class GCodeGeneratorBase : GCodeSourceBase {
        protected const double ClearPreviousSegmentsHeight = 1;
        protected const double ClearContainerWallsHeight = 20;
        protected const int MaxPressure = 90;

        protected GCodeGeneratorBase() {
        }

        protected static List<string> ConvertToGCodeList(StringBuilder commands) {
            // A trailing newline leaves an empty last entry, which is removed, so "G90\nM17\n"
            // yields G90 and M17. Without a final newline the last real command is dropped.
            var g = commands.ToString().Split('\n').ToList();
            g.RemoveAt(g.Count - 1);
            return g;
        }

        protected static void GenerateBeginScript(StringBuilder commands) {
            // Reset, millimeters, absolute mode and zero pressure are set before the motors are
            // enabled and every axis is homed.
            GCodes.Reset(commands);
            GCodes.SetCoordinateUnits(commands, CoordinateUnitMode.Millimeters);
            GCodes.SetCoordinateMode(commands, CoordinateMode.Absolute);
            GCodes.SetPressure(commands, 0);
            GCodes.EnableMotors(commands);
            GCodes.Home(commands);
        }

        protected static void GenerateEndScript(StringBuilder commands, bool moveToHome = true) {
            GCodes.SetPressure(commands, 0);
            if (moveToHome) {
                GCodes.Home(commands, false, false);
            }
            GCodes.DisableMotors(commands);
        }

        public static List<string> GenerateEnd() {
            var commands = new StringBuilder();
            GenerateEndScript(commands, false);
            return ConvertToGCodeList(commands);
        }

        protected static float GetZValueOffset(Point3d point, IList<SixAxisPoint> stagePointList) {
            if (stagePointList == null || stagePointList.Count < 6) {
                throw new NotSupportedException("Tested printing approximation requires probing at least 6 points");
            }
            // Shifts the Atan2 result from (−π, π] to (0, 2π] so it compares with the probe angles
            // in UVW.W.
            var angleToProbe = (float)(Math.Atan2(point.Y, point.X) + Math.PI);
            // thetaBuff is the largest probe angle not above the point's angle, wrapping to the
            // largest overall. thetaDelta is the smallest probe angle above it, wrapping to the
            // smallest. Both wraps are undone below by adding 2π.
            var thetaBuff = stagePointList.OrderByDescending(p => p.UVW.W).FirstOrDefault(p => angleToProbe >= p.UVW.W)?.UVW.W
                         ?? stagePointList.Max(p => p.UVW.W);
            var thetaDelta = stagePointList.OrderBy(p => p.UVW.W).FirstOrDefault(p => angleToProbe < p.UVW.W)?.UVW.W
                          ?? stagePointList.Min(p => p.UVW.W);
            var closestPointsToProbe = stagePointList.OrderBy(p => Math.Abs(p.UVW.W - angleToProbe)).Take(2).OrderBy(p => p.XYZ.Length2D).ToArray();
            var closestOppositePointsToProbe = stagePointList.OrderBy(p => Math.Abs(p.UVW.W - angleToProbe + Math.PI)).Take(2).OrderBy(p => p.XYZ.Length2D).ToArray();
            if (thetaDelta < thetaBuff) {
                thetaDelta = 2 * (float)Math.PI + thetaDelta;
            }
            if (angleToProbe < thetaBuff) {
                angleToProbe = 2 * (float)Math.PI + angleToProbe;
            }
            // s is the fraction of the way between the bracketing angles: with probes at 1.0 and
            // 2.0 and an angle of 1.25, s is 0.25. z1 and z2 interpolate Z from the two
            // angle-nearest probes toward the two probes nearest the angle minus π. t then blends
            // z1 and z2 by the point's radius over the farther near probe's radius.
            var d = thetaDelta - thetaBuff;
            var s = (angleToProbe - thetaBuff) / d;
            var z1 = closestPointsToProbe[0].XYZ.Z + s * (closestOppositePointsToProbe[0].XYZ.Z - closestPointsToProbe[0].XYZ.Z);
            var z2 = closestPointsToProbe[1].XYZ.Z + s * (closestOppositePointsToProbe[1].XYZ.Z - closestPointsToProbe[1].XYZ.Z);
            var t = point.Length2D / closestPointsToProbe[1].XYZ.Length2D;
            var z = z1 + t * (z2 - z1);

            return (float)z;
        }
    }
}

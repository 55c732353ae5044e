/*
 * Generate writes every command into one StringBuilder between the begin and end scripts, and
 * ConvertToGCodeList turns it into the returned list. The layers of all entities are merged into
 * one list sorted by height, so the tool can change several times within a print. Each segment is
 * travelled as lift, descend, press, draw, release and lift, with every point first passed through
 * PlaceOnStage.
 */
namespace BAB_Service_Lib.Print.GCode
{
    using BioAssemblyBot.Printing.GCode;
    using CALBETOR.Core.Geometry;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;

    /// <summary>
    ///     Turns the sliced layers of a project archive into the device's G-code, one command a line:
    ///     layers print from the lowest up, each tool is changed to and its tip measured when first
    ///     needed, and every point is turned by the tip detector angle offset and raised by the stage
    ///     height measured around it.
    /// </summary>
    public sealed class ZensazaProjectArchiveGCodeGenerator : GCodeGeneratorBase
    {
        public static List<string> Generate(ZensazaProjectArchive project, SliceProvider slicer, float robotRepeatability, float robotMaximumSpeedInZ,
            float robotStrokeLength, List<SixAxisPoint> stagePointList, float tipDetectorAngleOffset)
        {
            var cmds = new StringBuilder();
            GenerateBeginScript(cmds);
            // With no solids the slicer is not asked, because GetSlices throws for a name that has
            // no request. OrderBy is stable, so entities with layers at equal Z keep the slicer's
            // order; A at 0.1 and 0.3 with B at 0.2 gives A, B, A.
            var layers = project.Solids.Count == 0
                ? new List<Tuple<EntitySlices, BioAssemblyBot.Printing.PrintLayer>>()
                : slicer.GetSlices(project.ProjectName).SelectMany(s => s.Layers.Select(l => Tuple.Create(s, l))).OrderBy(t => t.Item2.Z).ToList();
            // Degrees to radians; 90 becomes π/2.
            var angle = tipDetectorAngleOffset * Math.PI / 180.0;
            // Starting at null makes the first layer always emit a tool change and tip
            // measurement.
            int? tool = null;
            foreach (var layer in layers)
            {
                var entity = layer.Item1;
                var material = entity.Material;
                // Checked for every layer, so a bad material throws before its first segment is
                // written.
                if (material.Speed <= 0 || material.LineWidth <= 0)
                {
                    throw new NotSupportedException($"Material {material.Id} of {entity.Entity.Name} needs a positive speed and line width to print.");
                }

                if (layer.Item2.Z > robotStrokeLength)
                {
                    throw new NotSupportedException($"{entity.Entity.Name} is taller than the {robotStrokeLength} mm the tool can travel.");
                }

                // Only a different tool index from the previous layer triggers a change, so
                // interleaved entities on different tools change back and forth.
                if (tool != entity.ToolIndex)
                {
                    tool = entity.ToolIndex;
                    GCodes.ToolChange(cmds, entity.ToolIndex);
                    cmds.Append('\n');
                    GCodes.TipDetect(cmds);
                    GCodes.BackOutOfTipDetector(cmds);
                    GCodes.SetCoordinateMode(cmds, CoordinateMode.Absolute);
                }

                layer.Item2.GenerateSegments(layer.Item2.Z, material.LineWidth, robotRepeatability, out var segments);
                foreach (var segment in segments)
                {
                    var points = segment.Points.Select(p => PlaceOnStage(p, angle, stagePointList)).ToList();
                    // Travel happens at the clearance height, then a straight descent; pressure is
                    // set only after arriving, so nothing is dispensed while moving between
                    // segments.
                    GoQuickly(cmds, points[0], ClearPreviousSegmentsHeight, robotMaximumSpeedInZ);
                    GoQuickly(cmds, points[0], 0, robotMaximumSpeedInZ);
                    GCodes.SetPressure(cmds, material.Pressure);
                    foreach (var point in points.Skip(1))
                    {
                        GCodes.GoLinearly(cmds, point.X, point.Y, point.Z, material.Speed);
                        cmds.Append('\n');
                    }

                    // Pressure is released before lifting away from the last point.
                    GCodes.SetPressure(cmds, 0);
                    GoQuickly(cmds, points[points.Count - 1], ClearPreviousSegmentsHeight, robotMaximumSpeedInZ);
                }
            }

            GenerateEndScript(cmds);
            return ConvertToGCodeList(cmds);
        }

        private static void GoQuickly(StringBuilder cmds, Point3d point, double lift, float speed)
        {
            GCodes.GoQuickly(cmds, point.X, point.Y, point.Z + lift, speed);
            cmds.Append('\n');
        }

        /// <summary>
        ///     Turns the point about the stage center by the angle (radians) and lifts it by the stage height there.
        /// </summary>
        private static Point3d PlaceOnStage(Point3d point, double angle, IList<SixAxisPoint> stagePointList)
        {
            // Standard rotation about the origin: (1, 0) turned by 90° becomes (0, 1).
            var turned = new Point3d(
                point.X * Math.Cos(angle) - point.Y * Math.Sin(angle),
                point.X * Math.Sin(angle) + point.Y * Math.Cos(angle),
                point.Z);
            // The height offset is taken at the turned position, where the tool will actually be.
            turned.Z += GetZValueOffset(turned, stagePointList);
            return turned;
        }
    }
}

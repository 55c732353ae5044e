/*
 * Builds a stage-level test program. After the begin script and a tip detect, it visits the points
 * CircleGenerator gives for center (0, 0, 5), radius 30 and count 12, then ends with the homing
 * end script.
 */
using System.Collections.Generic;
using System.Text;
using CALBETOR.Core.Geometry;
using BioAssemblyBot.Printing;

namespace BioAssemblyBot.Printing.GCode {
    public sealed class StageLevelTestGCodeGenerator : GCodeGeneratorBase {
        public StageLevelTestGCodeGenerator() { }

        public static List<string> Generate(float robotMaximumSpeedInZ, float robotStrokeLength,
                                            IList<SixAxisPoint> stagePointList) {
            var cmds = new StringBuilder();
            GenerateBeginScript(cmds);
            var speed = robotMaximumSpeedInZ / 2;
            GCodes.TipDetect(cmds);
            var points = CircleGenerator.CirclePoints(new Point3d(0, 0, 5), 30, 12);
            foreach (var p in points) {
                // Each point first goes to the estimated stage height there, then rises to the
                // point's Z plus that height plus 1, all at half the maximum Z speed.
                var zAboveStage = GetZValueOffset(p, stagePointList);
                GCodes.GoQuickly(cmds, p.X, p.Y, zAboveStage, speed);

                var newZ = p.Z + zAboveStage + 1;
                GCodes.GoQuickly(cmds, p.X, p.Y, newZ, speed);
            }
            GenerateEndScript(cmds);
            return ConvertToGCodeList(cmds);
        }
    }
}

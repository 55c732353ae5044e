/*
 * Builds repeatable wear-test programs. Generate writes the begin script and any one-time setup
 * into cmds and collects the chosen test's commands in testMoveCmds. It then appends that text
 * numTimesToRunTest times, adds the end script and splits the result into lines. The SetCase
 * helpers and the two GenerateMovementScript methods only append to the builder they are given.
 * The StageLevel choice bypasses all of this and returns StageLevelTestGCodeGenerator's program.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CALBETOR.Core.Geometry;
using BioAssemblyBot.Printing;

namespace BioAssemblyBot.Printing.GCode {
    public sealed class WearTestGCodeGenerator : GCodeGeneratorBase {
        public WearTestGCodeGenerator() { }

        public static List<string> Generate(WearTestEnum wearTest, int numTimesToRunTest, 
                                            float robotMaximumSpeedInZ, float robotStrokeLength, 
                                            IList<SixAxisPoint> stagePointList) {
            var cmds = new StringBuilder();
            GenerateBeginScript(cmds);
            // Kept separate from cmds so setup such as the first tool change runs once while only
            // this body is repeated.
            var testMoveCmds = new StringBuilder();
            
            switch (wearTest) {
                case WearTestEnum.MoveHome: {
                    SetCaseMoveHome(testMoveCmds);
                    break;
                }
                case WearTestEnum.TipDetect: {
                    SetCaseTipDetect(testMoveCmds);
                    break;
                }
                case WearTestEnum.ToolChange: {
                    SetCaseToolChange(testMoveCmds);
                    break;
                }
                case WearTestEnum.Pressure: {
                    GCodes.ToolChange(cmds, 0);
                    SetCasePressure(testMoveCmds);
                    break;
                }
                case WearTestEnum.RotateStageClock: {
                    GCodes.ToolChange(cmds, 0);
                    GCodes.TipDetect(cmds);
                    SetCaseMoveHome(testMoveCmds, robotMaximumSpeedInZ, robotStrokeLength, true);
                    break;
                }
                case WearTestEnum.RotateStageRotaryPhone: {
                    GCodes.ToolChange(cmds, 0);
                    GCodes.TipDetect(cmds);
                    SetCaseMoveHome(testMoveCmds, robotMaximumSpeedInZ, robotStrokeLength, false);
                    break;
                }
                case WearTestEnum.MaxPressureSustained: {
                    GCodes.ToolChange(cmds, 0);
                    SetCaseMaxPressureSustained(testMoveCmds);
                    break;
                }
                case WearTestEnum.StageLevel: {
                    // Returns at once, so numTimesToRunTest has no effect on this test.
                    return StageLevelTestGCodeGenerator.Generate(robotMaximumSpeedInZ, robotStrokeLength, stagePointList);
                }
                case WearTestEnum.RepeatZ: {
                    GCodes.ToolChange(cmds, 0);
                    GCodes.TipDetect(cmds);
                    GenerateMovementScript_RepeatZ(testMoveCmds, robotMaximumSpeedInZ, robotStrokeLength, stagePointList);
                    break;
                }
                case WearTestEnum.MoveThroughCenter: {
                    GCodes.ToolChange(cmds, 0);
                    GCodes.TipDetect(cmds);
                    GenerateMovementScript_MoveThroughCenter(testMoveCmds, robotMaximumSpeedInZ, robotStrokeLength);
                    break;
                }
                // R-axis traverse: moves X between 100 and 5 at Z 195, at one eighth of the
                // maximum Z speed for the slow variant and at full speed for the fast one.
                case WearTestEnum.TraverseAxisRSlow: {
                    GCodes.GoQuickly(testMoveCmds, 100, 0, 195, robotMaximumSpeedInZ / 8);
                    GCodes.GoQuickly(testMoveCmds, 5, 0, 195, robotMaximumSpeedInZ / 8);
                    break;
                }
                case WearTestEnum.TraverseAxisRFast: {
                    GCodes.GoQuickly(testMoveCmds, 100, 0, 195, robotMaximumSpeedInZ);
                    GCodes.GoQuickly(testMoveCmds, 5, 0, 195, robotMaximumSpeedInZ);
                    break;
                }
                // Z-axis traverse: at X 5, drops Z to the stroke length below 195 and returns, at
                // the same slow or full speeds.
                case WearTestEnum.TraverseAxisZSlow: {
                    GCodes.GoQuickly(testMoveCmds, 5, 0, 195 - robotStrokeLength, robotMaximumSpeedInZ / 8);
                    GCodes.GoQuickly(testMoveCmds, 5, 0, 195, robotMaximumSpeedInZ / 8);
                    break;
                }
                case WearTestEnum.TraverseAxisZFast: {
                    GCodes.GoQuickly(testMoveCmds, 5, 0, 195 - robotStrokeLength, robotMaximumSpeedInZ);
                    GCodes.GoQuickly(testMoveCmds, 5, 0, 195, robotMaximumSpeedInZ);
                    break;
                }
                case WearTestEnum.Unknown:
                default: {
                    throw new NotSupportedException(String.Format("Temperature change method {0} not supported", wearTest));
                }
            }

            var test = testMoveCmds.ToString();
            // A count of zero or less leaves only the setup, begin and end commands.
            for (var i = 0; i < numTimesToRunTest; i++) {
                cmds.Append(test);
            }
            GenerateEndScript(cmds);
            return ConvertToGCodeList(cmds);
        }
        
        private static void SetCaseMoveHome(StringBuilder cmds) {
            GCodes.Home(cmds);
        }

        /// <summary>
        /// Changes tools 0 through 4 and back down to 0, nine changes in all (0,1,2,3,4,3,2,1,0).
        /// Each change is followed by a dwell of 1000 and a tip detect, and each uses ToolChange's
        /// default move off stage.
        /// </summary>
        private static void SetCaseTipDetect(StringBuilder cmds) {
            for (var i = 0; i < 5; i++) {
                GCodes.ToolChange(cmds, i);
                GCodes.Dwell(cmds, 1000);
                GCodes.TipDetect(cmds);
            }

            for (var i = 3; i >= 0; i--) {
                GCodes.ToolChange(cmds, i);
                GCodes.Dwell(cmds, 1000);
                GCodes.TipDetect(cmds);
            }
        }

        /// <summary>
        /// Same nine-change sequence as the tip-detect case, without the detect.
        /// </summary>
        private static void SetCaseToolChange(StringBuilder cmds) {
            for (var i = 0; i < 5; i++) {
                GCodes.ToolChange(cmds, i);
                GCodes.Dwell(cmds, 1000);
            }

            for (var i = 3; i >= 0; i--) {
                GCodes.ToolChange(cmds, i);
                GCodes.Dwell(cmds, 1000);
            }
        }

        /// <summary>
        /// Ramps pressure from 0 up to MaxPressure and back, one unit per step with a dwell of 100.
        /// The value 90 is sent twice at the top, giving 182 pressure commands per run.
        /// </summary>
        private static void SetCasePressure(StringBuilder cmds) {
            for (var i = 0; i <= MaxPressure; i++) {
                GCodes.SetPressure(cmds, i);
                GCodes.Dwell(cmds, 100);
            }

            for (var i = MaxPressure; i >= 0; i--) {
                GCodes.SetPressure(cmds, i);
                GCodes.Dwell(cmds, 100);
            }
        }

        /// <summary>
        /// Called with the maximum Z speed and the stroke length, so speed is half the maximum Z
        /// speed and every Z is raised by the stroke length. The useClockwise variant visits the
        /// circle points in order, then in reverse.
        /// </summary>
        private static void SetCaseMoveHome(StringBuilder cmds, float stageLength, float maxRobotStroke, bool useClockwise) {
            var speed = stageLength / 2;
            var points = CircleGenerator.CirclePoints(new Point3d(0, 0, 5), 12.7f, 12);
            if (useClockwise) {
                foreach (var p in points) {
                    GCodes.GoLinearly(cmds, p.X, p.Y, p.Z + maxRobotStroke, speed);
                }
                points.Reverse();
                foreach (var p in points) {
                    GCodes.GoLinearly(cmds, p.X, p.Y, p.Z + maxRobotStroke, speed);
                }
            } else {
                // The other variant builds a widening back-and-forth pattern: for each k from 1 to
                // the point count, it moves out through points 0 to k−1 and back down to 0. With 3
                // points one pass is 0,0, 0,1,1,0, 0,1,2,2,1,0. The pattern runs twice, so 12
                // points give 312 moves.
                var pointStage = new StringBuilder();
                var i = points.Count;
                var successive = 0;
                while (successive < 2) {
                    var k = 1;
                    while (k <= i) {
                        var l = 0;
                        while (l < k) {
                            GCodes.GoLinearly(pointStage, points[l].X, points[l].Y, points[l].Z + maxRobotStroke, speed);
                            l++;
                        }
                        var j = k - 1;
                        while (j >= 0) {
                            GCodes.GoLinearly(pointStage, points[j].X, points[j].Y, points[j].Z + maxRobotStroke, speed);
                            j--;
                        }
                        k++;
                    }
                    if (successive == 1) {
                        points.Reverse();
                    }
                    successive++;
                }
                cmds.Append(pointStage.ToString());
            }
        }
        
        /// <summary>
        /// For each tool 0 through 4: pressure off and dwell, change tool and dwell, then hold
        /// MaxPressure for a dwell of 30000. It finishes with pressure off and tool 0 reselected.
        /// </summary>
        private static void SetCaseMaxPressureSustained(StringBuilder cmds) {
            for (var i = 0; i < 5; i++) {
                GCodes.SetPressure(cmds, 0);
                GCodes.Dwell(cmds, 500);
                GCodes.ToolChange(cmds, i);
                GCodes.Dwell(cmds, 500);
                GCodes.SetPressure(cmds, MaxPressure);
                GCodes.Dwell(cmds, 30000);
            }
            GCodes.SetPressure(cmds, 0);
            GCodes.Dwell(cmds, 500);
            GCodes.ToolChange(cmds, 0);
        }

        /// <summary>
        /// Moves from (80, 0) to (85, 5) and back, with the second target 16 higher and every Z
        /// offset by the interpolated stage height. It needs at least six probe points, or
        /// GetZValueOffset throws.
        /// </summary>
        public static void GenerateMovementScript_RepeatZ(StringBuilder commands,
                                                          float robotMaximumSpeedInZ, float robotStrokeLength,
                                                          IList<SixAxisPoint> stagePointList) {
            var speed = robotMaximumSpeedInZ / 2;
            var pointOutSideCircle = new Point3d(+80, 0, 0);
            var pointInSideCircle = new Point3d(pointOutSideCircle.X + 5, pointOutSideCircle.Y + 5, pointOutSideCircle.Z + 16);

            var height = GetZValueOffset(pointOutSideCircle, stagePointList);
            GCodes.GoQuickly(commands, pointOutSideCircle.X, pointOutSideCircle.Y, pointOutSideCircle.Z + height, speed);
            
            height = GetZValueOffset(pointInSideCircle, stagePointList);
            GCodes.GoQuickly(commands, pointInSideCircle.X, pointInSideCircle.Y, pointInSideCircle.Z + height, speed);
            
            height = GetZValueOffset(pointOutSideCircle, stagePointList);
            GCodes.GoQuickly(commands, pointOutSideCircle.X, pointOutSideCircle.Y, pointOutSideCircle.Z + height, speed);
        }

        /// <summary>
        /// Visits the points CircleGenerator gives for center (0, 0, 5), radius 80 and count 2,
        /// raising each Z by the stroke length, at half the maximum Z speed.
        /// </summary>
        public static void GenerateMovementScript_MoveThroughCenter(StringBuilder commands, 
                                                                    float robotMaximumSpeedInZ, float robotStrokeLength) {

            var speed = robotMaximumSpeedInZ / 2;
            var points = CircleGenerator.CirclePoints(new Point3d(0, 0, 5), (60 + 20), 2);
            foreach (var point in points) {
                GCodes.GoQuickly(commands, point.X, point.Y, point.Z + robotStrokeLength, speed);
            }
        }
    }
}

namespace BioAssemblyBot.Core.Orchestration
{
    /// <summary>
    /// Layout values the move-home routes read for the series 200 ClickWell with a microscope.
    /// </summary>
    public static class GantryCalibrationHelper
    {
        public static class Microscope200ClickWell
        {
            public static class RobotArm
            {
                /// <summary>
                /// The X of the right-arm safety point. No value is known for this layout: it is 0
                /// until the host sets it from its layout.
                /// </summary>
                public static double RightSafety { get; set; }
            }
        }
    }
}

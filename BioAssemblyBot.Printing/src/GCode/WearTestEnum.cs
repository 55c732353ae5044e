/*
 * Lists wear-test kinds as enum values; Unknown is zero, the default.
 */
namespace BioAssemblyBot.Printing.GCode
{
    public enum WearTestEnum
    {
        Unknown,

        MoveHome,

        TipDetect,

        ToolChange,

        Pressure,

        RotateStageClock,

        RotateStageRotaryPhone,

        MaxPressureSustained,

        /// <summary>
        /// Explicit 8 and 9 match implicit counting; later members continue 10 to 14.
        /// </summary>
        StageLevel = 8,

        RepeatZ = 9,

        MoveThroughCenter,

        TraverseAxisRSlow,

        TraverseAxisRFast,

        TraverseAxisZSlow,

        TraverseAxisZFast
    }
}

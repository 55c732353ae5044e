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
        /// No member has the value 8, and the members below continue from 10 to 14.
        /// </summary>
        RepeatZ = 9,

        MoveThroughCenter,

        TraverseAxisRSlow,

        TraverseAxisRFast,

        TraverseAxisZSlow,

        TraverseAxisZFast
    }
}

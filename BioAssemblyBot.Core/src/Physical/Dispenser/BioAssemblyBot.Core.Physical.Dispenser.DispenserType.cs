namespace BioAssemblyBot.Core.Physical.Dispenser
{
    /// <summary>
    /// Dispenser hardware fitted. Festo is zero and so the default; NoDispenser is last.
    /// </summary>
    public enum DispenserType
    {
        Festo,

        IdeaDrive,

        IdeaDriveTest,

        ClippardCordis,

        FestoIdeaDrive,

        FestoAllMotion,

        FestoAllMotionPuredyneKitB,

        CordisVipro,

        CordisAllMotion,

        CordisAllMotionPuredyneKitB,

        NoDispenser,

        /// <summary>
        /// A contact-closure dispenser switched through the primary and secondary dispenser outputs.
        /// </summary>
        SINGLE_CHANNEL,
    }
}

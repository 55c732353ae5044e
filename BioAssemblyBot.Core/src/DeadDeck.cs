namespace BioAssemblyBot
{
    /// <summary>
    /// The stage fixed to the robot's own deck. Files for it keep their plain base name (see
    /// Paths.CreateFilename).
    /// </summary>
    public static class DeadDeck
    {
        public const string Name = "DeadDeck";
    }
}

namespace BioAssemblyBot.Epson.SpelOffsets
{
    /// <summary>
    /// Describes expected behaviors for a SPEL+ frame offset.
    /// </summary>
    public interface ISpelOffset
    {
        /// <summary>
        /// This method will render this offset to a SPEL+ command-specific absolute offset. 
        /// For example, stage 'pp_000001a.pts' to
        /// (10.0, -53.112, 3.2, 0, 0, 0, 0) : (10.0, -53.112, 3.2, 0, 0, 0, 0) : (10.0, -53.112, 3.2, 0, 0, 0, 0) /L
        /// where the XYZUVW coordinates are given for each point stage within the file.
        /// </summary>
        /// <param name="offsetEnum">The enum that indicates what data (e.g. position, rotation, etc.) should be included in the rendered expression.</param>
        /// <param name="favorToolRotation">Indicates whether the frame should favor the tool rotation directions [Rx, Ry, Rz, ToolU] over the robot rotation direction [U].</param>
        /// <returns>The offset expression.</returns>
        string ToAbsoluteOffsetExpression(SpelOffsetRenderEnum offsetEnum, bool favorToolRotation = true);
        
        /// <summary>
        /// This method will render this offset to a SPEL+ command-specific relative offset.
        /// For example, stage 'pp_000001a.pts' to
        /// ... + Shift(Here, X=10.0) ... + Shift(Here, Y=-53.112) ... + Shift(Here, Z=3.2).
        /// </summary>
        /// <param name="offsetEnum">The enum that indicates what data (e.g. position, rotation, etc.) should be included in the rendered expression.</param>
        /// <param name="favorToolRotation">Indicates whether the frame should favor the tool rotation directions [Rx, Ry, Rz, ToolU] over the robot rotation direction [U].</param>
        /// <returns>The offset expression.</returns>
        string ToRelativeOffsetExpression(SpelOffsetRenderEnum offsetEnum, bool favorToolRotation = true);
    }

    /// <summary>
    /// The options for rendering the expression to the inner string.
    /// </summary>
    public enum SpelOffsetRenderEnum
    {
        /// <summary>
        /// The inner string will render position and all other frames (e.g. rotation, tool rotation, etc.)
        /// </summary>
        All,
       
        /// <summary>
        /// The inner string will only render position.
        /// </summary>
        PositionOnly,

        /// <summary>
        /// The inner string will only render all rotation frames.
        /// </summary>
        RotationOnly
    }
}

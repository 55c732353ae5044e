using CALBETOR.Core.Geometry;

namespace BioAssemblyBot.Epson.SpelPoints
{
    /// <summary>
    /// Describes expected behaviors for a robot point.
    /// </summary>
    public interface ISpelPoint
    {
        /// <summary>
        /// This method will render this point to a partial SPEL+ command-specific point. 
        /// The point expression string output
        /// is suitable for including in the parenthesis
        /// when a SPEL+ point is expected.
        /// For example, stage 'pp_000001a.pts' to
        /// 10.0, -53.112, 3.2, 0, 0, 0, 0 /L
        /// where the XYZUVW coordinates are given for each point stage within the file.
        /// </summary>
        /// <param name="renderEnum">The enum that indicates what data (e.g. position, rotation, etc.) should be included in the rendered expression.</param>
        /// <returns>The point expression.</returns>
        string ToPointExpression(SpelPointRenderEnum renderEnum = SpelPointRenderEnum.All);

        /// <summary>
        /// This method will render this point for use 
        /// in a Curve-like function. 
        /// For example, stage 'pp_000001a.pts' to
        /// 10.0, -53.112, 3.2, 0, 0, 0, 0.
        /// </summary>
        string ToCurveExpression();
        
        /// <summary>
        /// Converts this point to the Core 6-axis point. Will lose information in the process (for example arm, etc...).
        /// </summary>
        /// <returns>The equivalent 6-axis point.</returns>
        SixAxisPoint ToSixAxisPoint();

        /// <summary>
        /// This method will overwrite this point's attributes with data from the response of SPEL's "Print Inp(P0)" command.
        /// </summary>
        /// <param name="response">The response string to the "Print Inp(P0)" command.</param>
        /// <param name="destinationCoordinateSpace">The destination coordinate space identifier.</param>
        void FromSpelPrintCommandResponse(string response, int destinationCoordinateSpace);
    }

    /// <summary>
    /// The possible rendering options for SPEL_point expressions.
    /// </summary>
    public enum SpelPointRenderEnum
    {
        /// <summary>
        /// Render all point properties (X,Y,Z,U,C,arm,elbow,wrist,j4,j6)
        /// </summary>
        All,

        /// <summary>
        /// Render position point properties (X,Y,Z,U,V,W)
        /// </summary>
        PositionOnly
    }
}

/*
 * Stack diameter, height and angle, each -1 until set, plus an error message that defaults to
 * empty.
 */
namespace Calbetor.Hardware.TissueGripper.Core.Models
{
    public class StackAnalysis
    {
        public double StackDiameter { get; set; } = -1;
        public double StackHeight { get; set; } = -1;
        public double StackAngle { get; set; } = -1;
        public string ErrorMessage { get; set; } = string.Empty;
    }
}

/*
 * Mutable holder for a dispensing tool's four digital inputs, two analog inputs, a position and a
 * firmware description, exposed through plain get/set properties with no validation.
 */
namespace BioAssemblyBot.Core.DispensingTool.Puredyne
{
    public sealed class PuredyneStatus
    {
        /// <summary>
        /// All inputs start false or zero, and the position starts at zero, until a caller sets
        /// them.
        /// </summary>
        private bool _digitalInput1 = false;
        private bool _digitalInput2 = false;
        private bool _digitalInput3 = false;
        private bool _digitalInput4 = false;
        private int _analogInput1 = 0;
        private int _analogInput2 = 0;
        private double _position = 0;
        /// <summary>
        /// FirmwareInfo reads "Puredyne" until something overwrites it.
        /// </summary>
        private string _firmwareInfo = "Puredyne";

        public PuredyneStatus() { }

        public bool DigitalInput1 { get => _digitalInput1; set => _digitalInput1 = value; }
        public bool DigitalInput2 { get => _digitalInput2; set => _digitalInput2 = value; }
        public bool DigitalInput3 { get => _digitalInput3; set => _digitalInput3 = value; }
        public bool DigitalInput4 { get => _digitalInput4; set => _digitalInput4 = value; }
        public int AnalogInput1 { get => _analogInput1; set => _analogInput1 = value; }
        public int AnalogInput2 { get => _analogInput2; set => _analogInput2 = value; }
        public double Position { get => _position; set => _position = value; }
        public string FirmwareInfo { get => _firmwareInfo; set => _firmwareInfo = value; }
    }
}

namespace BioAssemblyBot.Core.Physical.Dispenser
{
    /// <summary>
    /// Command strings of the AmbientViproHead500 (Viscotec Vipro-Head) motion controller, in the AllMotion
    /// command language of its controller: a whole command is addressed ("/1"), ends with R (run) and is
    /// sent with a carriage return; the pieces without address are appended into one dispense program.
    /// The exact letters this controller expects are not documented in this code base.
    /// </summary>
    public static class AmbientViproHead500Command
    {
        public const string ADDRESS = "/1";

        public const string INITIALIZE = "/1Z0R";
        public const string DEPARTURE_CURRENT = "/1n0R";
        public const string MOTOR_SETUP = "/1j256R";
        public const string POSITION_SETUP = "/1z0R";
        public const string HOLDING_CURRENT = "/1h{0}R";
        public const string MOVEMENT_CURRENT = "/1m{0}R";
        public const string ANALOG_THRESHOLD = "/1at{0}R";
        public const string ETA = "/1n2R";
        public const string ACCELERATION = "/1L{0}R";

        public const string REPORT = "/1?0";
        public const string REPORT_MAX_SPEED = "/1?2";
        public const string REPORT_DIGITAL_INPUTS = "/1?4";
        public const string REPORT_VELOCITY_MODE_SPEED = "/1?5";
        public const string REPORT_MICROSTEPS_PER_STEP = "/1?6";
        public const string REPORT_ENCODER_POSITION = "/1?8";
        public const string REPORT_ANALOG_INPUTS = "/1?aa";
        public const string REPORT_ANALOG_THRESHOLDS = "/1?at";
        public const string REPORT_FIRMWARE_INFO = "/1&";

        // Pieces of the dispense program (between ADDRESS + "g" and the closing "R").
        public const string NO_MEASUREMENT = "n0";
        public const string DISPENSE_SIGNAL_LIMIT = "H01";
        public const string DISPENSE_SIGNAL_DELAY = "M{0}";
        public const string DISPENSE_MOTION_SPEED = "V{0}";
        public const string DISPENSE_MOTION_DEADBAND = "P{0}";
        public const string MOTION_OUTPUT_ONLY = "P0";
        public const string DISPENSE_MOTION_ACCELERATION = "D{0}";
        public const string GO_RETURN_POSITION = "G0";
    }
}

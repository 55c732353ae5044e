/*
 * Describes one single-axis device model: fixed identifiers, a run-current ceiling, and velocity
 * and acceleration limits in millimetre units. The bounds methods convert these limits to
 * microsteps for their callers. Both constructors add axis 0 with MillimetersPerMicrostep, and the
 * second also records the requested communication string and rejects a blank one.
 */
using System;
using Calbetor.Hardware.PlugAndPlay;
using Newtonsoft.Json;

namespace Calbetor.Hardware.MotorController.Devices.Zaber.Models
{
    public sealed class X_GLP_E : ZaberBase, IManagementIdentifiable
    {
        public sealed override int MaximumRunCurrent { get; } = 57;

        public override string Model => "X-GLP-E";

        public string ProductIdentifier => "6001";

        public string MultipleInterfaceIdentifier => string.Empty;

        public override string ProductIdentifierAddress => "1";

        // Max velocity is 158.75 mm/s
        public double MaxVelocity = 158.75;

        // Max acceleration in mm/s/s
        private double MaxAcceleration = 49607.86084202881;

        private const double MillimetersPerMicrostep = 0.000248046874;

        public X_GLP_E(MotorControllerDeviceConfiguration configuration, byte uniqueIdentifier) : base(configuration, uniqueIdentifier)
        {
            Axes.Add(new MotorControllerAxis(0, MillimetersPerMicrostep));
        }

        public X_GLP_E(string communicationRequested, MotorControllerDeviceConfiguration configuration, byte uniqueIdentifier) : base(configuration, uniqueIdentifier)
        {
            CommunicationRequested = communicationRequested;
            Axes.Add(new MotorControllerAxis(0, MillimetersPerMicrostep));
            // This check runs after the assignment and the axis add. A blank or whitespace value
            // throws ArgumentNullException even though it is not null.
            if (string.IsNullOrWhiteSpace(communicationRequested))
                throw new ArgumentNullException(nameof(communicationRequested));
        }

        [JsonProperty]
        public override string CommunicationRequested { get; }

        public override string CommunicationVerified { get; set; }

        public override bool GetVelocityBounds(int axis, out int? minVelocity, out int? maxVelocity)
        {
            maxVelocity = minVelocity = null;
            // Only an axis number greater than Axes.Count returns false, and then both bounds stay
            // null.
            if (axis > Axes.Count)
                return false;

            double microStepSize = Axes[0].MicrostepSize; // All Axes should have the same MicrostepSize, they are on the same device
            // Millimetres per second divided by millimetres per microstep gives microsteps per
            // second. With a microstep size of 0.000248046874, 158.75 / 0.000248046874 is just
            // over 640000, and the cast truncates it to 640000, so minVelocity is -640000.
            maxVelocity = (int)(MaxVelocity / microStepSize);
            minVelocity = maxVelocity * -1;
            return true;
        }

        public override bool GetAccelerationBounds(int axis, out int? minAcceleration, out int? maxAcceleration)
        {
            maxAcceleration = minAcceleration = null;
            if (axis > Axes.Count)
                return false;

            double microStepSize = Axes[0].MicrostepSize;   // All Axes should have the same MicrostepSize, they are on the same device

            // With the same microstep size, 49607.86 / 0.000248046874 is about 2.0e8 microsteps,
            // which is within int range. The minimum is 0 rather than the negated maximum.
            maxAcceleration = (int)(MaxAcceleration / microStepSize);
            minAcceleration = 0;
            return true;
        }
    }
}

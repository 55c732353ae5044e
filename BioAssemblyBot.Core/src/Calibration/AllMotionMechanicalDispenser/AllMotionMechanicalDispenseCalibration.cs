/*
 * Holds connection, current, motion and signal-threshold settings for a mechanical dispenser
 * motor, serialized with DataContractSerializer. Only [DataMember] properties are written. That
 * serializer does not run initializers when it reads, so any member absent from stored data stays
 * zero or null rather than taking the default shown.
 */
using System.Runtime.Serialization;

namespace BioAssemblyBot.Core.Calibration.AllMotionMechanicalDispenser
{
    [DataContract]
    public sealed class AllMotionMechanicalDispenseCalibration
    {
        /// <summary>
        /// Gets or sets the motor control host.
        /// </summary>
        [DataMember]
        public string Host { get; set; } = "127.0.0.1";

        /// <summary>
        /// Gets or sets the motor control port.
        /// </summary>
        [DataMember]
        public int Port { get; set; } = 15325;

        /// <summary>
        /// No initializer, so this starts at the enum's zero value.
        /// </summary>
        [DataMember]
        public LimitPolarity LimitPolarity { get; set; }

        [DataMember]
        public bool DisableAxisLimits { get; set; }

        /// <summary>
        /// TimeoutSeconds and ConnectionRetrySeconds are doubles, so fractional seconds can be
        /// stored.
        /// </summary>
        [DataMember]
        public double TimeoutSeconds { get; set; } = 5.0;

        [DataMember]
        public double ConnectionRetrySeconds { get; set; } = 1.0;

        [DataMember]
        public double PressureToStepRateScalar { get; set; } = 12.0;

        [DataMember]
        public int JogPlungerUpSteps { get; set; } = 2500;

        [DataMember]
        public int JogPlungerDownSteps { get; set; } = 2500;

        [DataMember]
        public int HoldCurrent { get; set; } = 50;

        [DataMember]
        public int MoveCurrent { get; set; } = 100;

        [DataMember]
        public int Acceleration { get; set; } = 600;

        [DataMember]
        public int StepsPerMove { get; set; } = 160;

        [DataMember]
        public int DefaultVelocity { get; set; } = 30000;

        /// <summary>
        /// Gets or sets the dispense threshold ADC value. When motion is in
        /// progress and this threshold is exceeded, motion stops.
        /// </summary>
        [DataMember]
        public int DispenseSignalThreshold { get; set; } = 500;

        [DataMember]
        public int DefaultExtendSteps { get; set; } = 10000;

        [DataMember]
        public int DefaultExtendVelocity { get; set; } = 30000;

        [DataMember]
        public int DefaultRetractSteps { get; set; } = 10000;

        [DataMember]
        public int DefaultRetractVelocity { get; set; } = 30000;

        [DataMember]
        public double WaitForRetractSeconds { get; set; } = 1.0;

        [DataMember]
        public bool EnableFixedVolumeDispense { get; set; }

        /// <summary>
        /// Defaults to axis 1; AmbientPuredyneKitBCalibration uses the same property name with a
        /// default of 3.
        /// </summary>
        [DataMember]
        public int MotorAxisNumber { get; set; } = 1;
    }
}

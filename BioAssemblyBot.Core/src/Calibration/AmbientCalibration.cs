/*
 * Groups the calibration classes for several ambient dispensing tools: an obsolete orientation
 * pair, tip offsets for a demo setup, and motor and dispense settings for two more tool
 * controllers. Every class is a DataContract, and most carry defaults set by property
 * initializers. DataContractSerializer skips those initializers on read, so the defaults apply
 * only to objects built in code; members missing from stored data come back zero or null.
 */
using CALBETOR.Core.Geometry;
using BioAssemblyBot.Core.Calibration.AllMotionMechanicalDispenser;
using System;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace BioAssemblyBot.Core.Calibration
{
    /// <summary>
    /// Any code that still references this class gets a compiler warning that points to
    /// LargeCapacityCalibration.
    /// </summary>
    [Obsolete("The Ambient500Calibration class is no longer in use. See LargeCapacityCalibration for the replacement.")]
    [DataContract]
    public class Ambient500Calibration
    {
        /// <summary>
        /// Carries both XmlElement and DataMember, so the value round-trips through either
        /// XmlSerializer or DataContractSerializer.
        /// </summary>
        [XmlElement]
        [DataMember]
        public PointUVW ToolOrientation { get; set; } = new PointUVW(0, -10.809, 23.319);

        [XmlElement]
        [DataMember]
        public PointUVW PrintingOrientation { get; set; } = new PointUVW(-94.981, 0, 180);
    }

    [DataContract]
    public class AmbientDemoCalibration
    {
        /// <summary>
        /// This point defines the ambient provider offset from the printer provider.
        /// This exists because it is difficult to get the theta angle perfectly
        /// aligned when mounted. This calibration value represents the needle offset
        /// from the pipette mount point.
        /// </summary>
        [DataMember]
        public Point3d AmbientOffsetFromPipette { get; set; }

        /// <summary>
        /// These tip offsets and the two height offsets have no initializers, so they start at
        /// their type defaults.
        /// </summary>
        [DataMember]
        public Point3d AmbientDualTipFirstTipOffsetFromPipette { get; set; }

        [DataMember]
        public Point3d AmbientDualTipSecondTipOffsetFromPipette { get; set; }

        [DataMember]
        public double HeightOffsetChangingToFirstTip { get; set; }

        [DataMember]
        public double HeightOffsetChangingToSecondTip { get; set; }

        /// <summary>
        /// Defaults to 0 because it has no initializer.
        /// </summary>
        [DataMember]
        public int ChangeTipEveryNthWell { get; set; }
    }

    [DataContract]
    public class AmbientPuredyneKitBCalibration
    {
        /// <summary>
        /// Has no [DataMember], so DataContractSerializer neither writes nor restores it; after a
        /// read it is always false.
        /// </summary>
        public bool IsEnabled { get; set; }

        [DataMember]
        public string Host { get; set; } = "127.0.0.1";

        [DataMember]
        public int Port { get; set; } = 15328;

        [DataMember]
        public int MotorControllerAddress { get; set; } = 1;

        [DataMember]
        public int MotorAxisNumber { get; set; } = 3;

        [DataMember]
        public double TimeoutSeconds { get; set; } = 0.5;

        /// <summary>
        /// Stored as an int, unlike the double retry setting in the other motor calibrations, so
        /// only whole seconds fit.
        /// </summary>
        [DataMember]
        public int ConnectionRetrySeconds { get; set; } = 1;

        [DataMember]
        public double ToolConnectedInitializationDelaySeconds { get; set; } = 4.0;

        [DataMember]
        public int OperationCompletedPollingIntervalMs { get; set; } = 20;

        [DataMember]
        public int HoldCurrent { get; set; } = 10;

        [DataMember]
        public int MoveCurrent { get; set; } = 50;

        [DataMember]
        public double StartingVelocity { get; set; } = 3.5;

        [DataMember]
        public double StartingAcceleration { get; set; } = 2.25;

        [DataMember]
        public int DispenseSignalThreshold { get; set; } = 200;

        [DataMember]
        public int MicrostepLength { get; set; } = 16;

        [DataMember]
        public double StepsPerRotation { get; set; } = 58368;

        [DataMember]
        public double MicrolitersPerRotation { get; set; } = 8.5;

        [DataMember]
        public double MaximumRate { get; set; } = 3.5;

        [DataMember]
        public double MaximumAcceleration { get; set; } = 35;

        [DataMember]
        public int DispenseSignalDelayMs { get; set; } = 1;

        /// <summary>
        /// Explicitly NormallyOpen here, unlike the dispenser calibration, where LimitPolarity is
        /// left at the enum's zero value.
        /// </summary>
        [DataMember]
        public LimitPolarity LimitPolarity { get; set; } = LimitPolarity.NormallyOpen;

        /// <summary>
        /// No initializer, so this starts at the enum's zero value.
        /// </summary>
        [DataMember]
        public DirectionOfRotation DirectionOfRotation { get; set; }
    }

    [DataContract]
    public class AmbientViproHead500Calibration
    {
        /// <summary>
        /// Gets or sets the Galil motor control host.
        /// </summary>
        [DataMember]
        public string Host { get; set; } = "127.0.0.1";

        /// <summary>
        /// Gets or sets the Galil motor control port.
        /// </summary>
        [DataMember]
        public int Port { get; set; } = 15327;

        [DataMember]
        public double TimeoutSeconds { get; set; } = 5.0;

        [DataMember]
        public double ConnectionRetrySeconds { get; set; } = 1.0;

        [DataMember]
        public double FirstCommandDelaySeconds { get; set; } = 2.0;

        [XmlElement]
        [DataMember]
        public PointUVW ToolOrientation { get; set; } = new PointUVW(180, 12.652, -24.465);

        [XmlElement]
        [DataMember]
        public PointUVW PrintingOrientation { get; set; } = new PointUVW(0, 0, 180);

        /// <summary>
        /// XmlElement applies even to plain doubles, so XmlSerializer writes this value as a child
        /// element.
        /// </summary>
        [XmlElement]
        [DataMember]
        public double MinimumPowerOnPressurePsi { get; set; } = 10.0;

        [XmlElement]
        [DataMember]
        public double ToolControllerStartUpTimeoutSeconds { get; set; } = 30.0;

        [DataMember]
        public int HoldCurrent { get; set; } = 30;

        [DataMember]
        public int MoveCurrent { get; set; } = 50;

        [DataMember]
        public int Acceleration { get; set; } = 10;

        [DataMember]
        public int DispenseSignalThreshold { get; set; } = 200;

        [DataMember]
        public double StepsPerRotation { get; set; } = 9600;

        [DataMember]
        public double MicrolitersPerRotation { get; set; } = 50;

        [DataMember]
        public double MaximumDispenseRate { get; set; } = 500;

        [DataMember]
        public int DispenseSignalDelayMs { get; set; } = 1;
    }
}

/*
 * Holds retract, extend and motor-current settings plus device and program names for a custom
 * mechanical dispenser, serialized with XmlSerializer. Only DriveNumber is written as an
 * attribute; every other public property becomes a child element.
 */
using System;
using System.Xml.Serialization;

namespace BioAssemblyBot.Core.Calibration
{
    [Serializable()]
    public class AmbientMechanicalDispenseCustomCalibration
    {
        /// <summary>
        /// 1024 * 20 gives 20480; the extend length below uses the same value.
        /// </summary>
        public long DefaultRetractLength { get; set; } = 1024 * 20;
        public int DefaultRetractRate { get; set; } = 52100;

        public long DefaultExtendLength { get; set; } = 1024 * 20;
        public int DefaultExtendRate { get; set; } = 52100;

        public ushort RunCurrent { get; set; } = 1000;
        public ushort HoldCurrent { get; set; } = 250;
        public ushort AccelerationCurrent { get; set; } = 1000;
        public ushort DecelerationCurrent { get; set; } = 1000;

        public ushort Delay { get; set; } = 50;

        /// <summary>
        /// Gets or sets the drive number. This is a single for Mach 3
        /// software to select which motor shall move.
        /// </summary>
        [XmlAttribute()]
        public byte DriveNumber { get; set; } = 0;

        /// <summary>
        /// These five scalars and rates have no initializers, so they default to 0.
        /// </summary>
        public double PressureToStepRateScalar { get; set; }
        public double StartSpeedScalar { get; set; }
        public double EndSpeedScalar { get; set; }
        public uint AccelerationRate { get; set; }
        public uint DecelerationRate { get; set; }

        public byte StepMode { get; set; } = 64;
        /// <summary>
        /// The default string is kept exactly as written.
        /// </summary>
        public string DispenseProgramName { get; set; } = "Dispese00";
        public string ReturnTopProgramName { get; set; } = "ReturnTop";
        public byte DispenseProgramStartLocation { get; set; } = 31;

        public string DeviceName { get; set; } = "Katch1";
        public int CommandResponseTimeout { get; set; } = 1000;
        public int SendLineDelay { get; set; } = 50;

        public long JogPlungerUpSteps { get; set; } = 10000;
        public long JogPlungerDownSteps { get; set; } = 10000;

        /// <summary>
        /// The vendor and product IDs are stored as hex text strings, not numbers.
        /// </summary>
        public string UsbDeviceVendorId { get; set; } = "1A86";
        public string UsbDeviceProductId { get; set; } = "7523";
    }
}

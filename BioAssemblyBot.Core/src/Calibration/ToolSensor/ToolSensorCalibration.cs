/*
 * Holds the tool sensor's calibration settings. These cover switches, camera and image-processing
 * sizes, pose rotations, retry and timeout values, and a list of sampling points; each sampling
 * point pairs a tool type and sensor orientation with a robot pose and an offset. Every property
 * except SamplingPoints is marked both as a data-contract member and as an XML attribute, so the
 * same object can be written by DataContractSerializer or XmlSerializer. Defaults come from
 * property initializers for the retry and wait values and from the constructor for the rest. No
 * member validates or cross-checks values; consumers read the properties directly.
 */
using System;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using CALBETOR.Core.Geometry;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.ToolSensor;

namespace BioAssemblyBot.Core.Calibration.ToolSensor
{
    /// <summary>
    /// Under [DataContract], DataContractSerializer writes only members marked [DataMember] and
    /// ignores the rest.
    /// </summary>
    [Serializable]
    [DataContract]
    public class ToolSensorCalibration
    {
        [DataMember]
        [XmlAttribute]
        public bool Enabled { get; set; }

        [DataMember]
        [XmlAttribute]
        public bool DiagnosticsEnabled { get; set; }

        [DataMember]
        [XmlAttribute]
        public bool SaveTrainingDataEnabled { get; set; }

        [DataMember]
        [XmlAttribute]
        public bool UseCameraService { get; set; }

        [DataMember]
        [XmlAttribute]
        public string CameraServiceBaseUri { get; set; }

        [DataMember]
        [XmlAttribute]
        public bool SetToolEnabled { get; set; }

        [DataMember]
        [XmlAttribute]
        public int FrameWidth { get; set; }

        [DataMember]
        [XmlAttribute]
        public int FrameHeight { get; set; }

        [DataMember]
        [XmlAttribute]
        public int ROIWidth { get; set; }

        [DataMember]
        [XmlAttribute]
        public int ROIHeight { get; set; }

        [DataMember]
        [XmlAttribute]
        public int HistoryLength { get; set; }

        [DataMember]
        [XmlAttribute]
        public double BackgroundSensitivity { get; set; }

        [DataMember]
        [XmlAttribute]
        public int MinimumToolArea { get; set; }

        [DataMember]
        [XmlAttribute]
        public int ToolLength { get; set; }

        [DataMember]
        [XmlAttribute]
        public int ExcludeToolBottomHeight { get; set; }

        [DataMember]
        [XmlAttribute]
        public int EdgeSampleDistance { get; set; }

        [DataMember]
        [XmlAttribute]
        public int DistanceAboveToStart { get; set; }

        [DataMember]
        [XmlAttribute]
        public int DistanceAwayAtEnd { get; set; }

        [DataMember]
        [XmlAttribute]
        public int ToolNumber { get; set; }

        [DataMember]
        [XmlAttribute]
        public double MinimumCorrectiveDistance { get; set; }

        [DataMember]
        [XmlAttribute]
        public double MaximumCorrectiveDistance { get; set; }

        [DataMember]
        [XmlAttribute]
        public double MinimumPixelsPerMillimeter { get; set; }

        [DataMember]
        [XmlAttribute]
        public double MaximumPixelsPerMillimeter { get; set; }

        /// <summary>
        /// This property has no [DataMember], so DataContractSerializer skips it. XmlSerializer
        /// still writes it because it is public, and it becomes a nested element because it has no
        /// [XmlAttribute].
        /// </summary>
        public ToolSensorSamplingPoint[] SamplingPoints { get; set; }

        [DataMember]
        [XmlAttribute]
        public double XRotation { get; set; }

        [DataMember]
        [XmlAttribute]
        public double YRotation { get; set; }

        [DataMember]
        [XmlAttribute]
        public double SecondPoseZRotation { get; set; }

        [DataMember]
        [XmlAttribute]
        public double ThirdPoseZRotation { get; set; }

        [DataMember]
        [XmlAttribute]
        public int CameraTimeout { get; set; }

        /// <summary>
        /// These initializers give the retry counts and wait periods their defaults of 5, 3, 15000
        /// and 5000, and the constructor body leaves them alone.
        /// </summary>
        [DataMember]
        [XmlAttribute]
        public int MaxCaptureRetries { get; set; } = 5;

        [DataMember]
        [XmlAttribute]
        public int MaxIdentifyRetries { get; set; } = 3;

        [DataMember]
        [XmlAttribute]
        public int WaitForRetryPeriodLength { get; set; } = 15_000;

        [DataMember]
        [XmlAttribute]
        public int WaitForIdentifyCameraFeedsPeriodLength { get; set; } = 5_000;

        [DataMember]
        [XmlAttribute]
        public double DefaultPixelsPerMillimeter { get; set; }

        [DataMember]
        [XmlAttribute]
        public double ShortToolOffset { get; set; }

        [DataMember]
        [XmlAttribute]
        public BacklightControlEnum BacklightControl { get; set; }

        [DataMember]
        [XmlAttribute]
        public bool CameraInitFailAllowed { get; set; }

        [DataMember]
        [XmlAttribute]
        public double MinimumOvalRadius { get; set; }

        [DataMember]
        [XmlAttribute]
        public double MaximumOvalRadius { get; set; }

        [DataMember]
        [XmlAttribute]
        public float Exposure { get; set; }

        [DataMember]
        [XmlAttribute]
        public double MaximumDistanceFromCenter { get; set; }

        [DataMember]
        [XmlAttribute]
        public CameraImageOrientation CameraImageAOrientation { get; set; }

        [DataMember]
        [XmlAttribute]
        public CameraImageOrientation CameraImageBOrientation { get; set; }

        [DataMember]
        [XmlAttribute]
        public double SoftResetTimeoutSeconds { get; set; }

        [DataMember]
        [XmlAttribute]
        public double HardResetTimeoutSeconds { get; set; }

        [DataMember]
        [XmlAttribute]
        public double CameraStartUpDelayDurationSeconds { get; set; }

        [DataMember]
        [XmlAttribute]
        public double CameraResetTimeoutSeconds { get; set; }

        [DataMember]
        [XmlAttribute]
        public double CameraControllerResetTimeoutSeconds { get; set; }

        /// <summary>
        /// Turns on the enclosure lights (white) after the tool measurement has been completed regardless of the state of the enclosure lights before the measurment.
        /// - this could be used after a trigger cleaning to ensure that the enclosure lights are always back on for viewing before the next tool measurement.
        /// </summary>
        [DataMember]
        [XmlAttribute]
        public bool ForceEnclosureLightsOnAfterMeasurement { get; set; }

        /// <summary>
        /// Properties not set here keep their type default (false, 0 or null), so Enabled is false,
        /// CameraTimeout is 0 and CameraServiceBaseUri is null until configured.
        /// DataContractSerializer creates objects without running constructors or property
        /// initializers, so these defaults reach XmlSerializer and code that calls new.
        /// </summary>
        public ToolSensorCalibration()
        {
            // An empty array rather than null lets a fresh instance be enumerated without a null
            // check.
            SamplingPoints = Array.Empty<ToolSensorSamplingPoint>();
            XRotation = 10.0;
            YRotation = 10.0;
            SecondPoseZRotation = 10.0;
            ThirdPoseZRotation = 20.0;
            // The default of 50 lies inside the 25 to 75 range set on the next two lines.
            DefaultPixelsPerMillimeter = 50;
            MinimumPixelsPerMillimeter = 25.0;
            MaximumPixelsPerMillimeter = 75.0;
            SetToolEnabled = false;
            ShortToolOffset = -6.35;
            BackgroundSensitivity = 100;
            SaveTrainingDataEnabled = false;
            DistanceAwayAtEnd = -100;
            BacklightControl = BacklightControlEnum.AlwaysOn;
            CameraInitFailAllowed = false;
            // The float literals widen exactly into these double properties, giving defaults of
            // exactly 75 and 95.
            MinimumOvalRadius = 75.0f;
            MaximumOvalRadius = 95.0f;
            Exposure = 0;
            MaximumDistanceFromCenter = 0.0;
            CameraImageAOrientation = CameraImageOrientation.Normal;
            CameraImageBOrientation = CameraImageOrientation.Normal;
            SoftResetTimeoutSeconds = 0;
            HardResetTimeoutSeconds = 0;
            CameraStartUpDelayDurationSeconds = 9;
            CameraResetTimeoutSeconds = 10;
            CameraControllerResetTimeoutSeconds = 70;
        }
    }

    /// <summary>
    /// One tool sensor sampling position, built from public fields, which both serializers handle.
    /// It gives the tool type and sensor orientation it applies to, the robot pose and an offset.
    /// </summary>
    [Serializable]
    [DataContract]
    public class ToolSensorSamplingPoint
    {
        [DataMember]
        [XmlAttribute]
        public ToolType ToolType;

        [DataMember]
        [XmlAttribute]
        public ToolSensorOrientation Orientation;
        
        /// <summary>
        /// Pose and Offset are composite types, so they are written as child elements, while the
        /// two enum fields above are written as attributes.
        /// </summary>
        [DataMember]
        [XmlElement]
        public SixAxisPoint Pose;

        [DataMember]
        [XmlElement]
        public Point3d Offset;
    }
}

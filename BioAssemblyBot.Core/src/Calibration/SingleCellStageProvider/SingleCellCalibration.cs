/*
 * Holds the single-cell stage provider settings: a sampling pose, a light color, camera and
 * detection service settings, and a light-tower bounding box. Only SamplingPoint is a field. The
 * empty constructor leaves the other members null. Camera, LightColor and Detection each supply
 * their own defaults once they are created.
 */
using System;
using System.Xml.Serialization;
using CALBETOR.Core.Geometry;
using CALBETOR.SingleCellDispense.Core.Models.Responses;

namespace BioAssemblyBot.Core.Calibration.SingleCellStageProvider
{
    [Serializable]
    public sealed class SingleCellStageProviderCalibration
    {
        public SingleCellStageProviderCalibration()
        {
        }

        public SixAxisPoint SamplingPoint;

        public LightColor LightColor { get; set; }

        public Camera Camera { get; set; }

        public Detection Detection { get; set; }

        public CalibrationBoundary LightTowerCalibrationBoundingBox { get; set; }
    }

    [Serializable]
    public sealed class Camera
    {
        public int SendTimeout { get; set; } = 10 * 60 * 1000; // 10 minutes
        
        public int CameraNumberRetries = 3;
        public int CameraImageWidth = 480;
        /// <summary>
        /// Height defaults to 2028 here, unlike 640 in the single-cell calibration's camera fields.
        /// </summary>
        public int CameraImageHeight = 2028;

        public Camera()
        {
        }
        public String ServiceAddress { get; set; }
    }

    [Serializable]
    public sealed class LightColor
    {
        /// <summary>
        /// Each channel defaults to 255, so a new LightColor is white in RGB terms; no check keeps
        /// values within 0 to 255.
        /// </summary>
        [XmlAttribute]
        public int R { get; set; } = 255;

        [XmlAttribute]
        public int G { get; set; } = 255;

        [XmlAttribute]
        public int B { get; set; } = 255;
    }

    /// <summary>
    /// Not marked Serializable, unlike its siblings; XmlSerializer does not need that attribute.
    /// </summary>
    public sealed class Detection
    {
        private String mvarServiceAddress;
        /// <summary>
        /// The 10000 and 2000 defaults come from these backing-field initializers, and the
        /// properties pass values through unchecked.
        /// </summary>
        private Int32 mvarSetDispenseParametersTimeout = 10000;
        private Int32 mvarCaptureSnapshotTimeout = 2000;

        public Detection()
        {
        }

        public String ServiceAddress
        {
            get => mvarServiceAddress;
            set => mvarServiceAddress = value;
        }

        public Int32 SetDispenseParametersTimeout
        {
            get => mvarSetDispenseParametersTimeout;
            set => mvarSetDispenseParametersTimeout = value;
        }

        public Int32 CaptureSnapshotTimeout
        {
            get => mvarCaptureSnapshotTimeout;
            set => mvarCaptureSnapshotTimeout = value;
        }
    }
}

/*
 * Holds ring light measuring settings: high and low speed and acceleration pairs, plus one
 * RingLightPosition per tool type. Each position holds the path, sensor pose and curing values for
 * that tool. Callers look up a position with RingLightPosition(toolType), which scans the array
 * for the first match.
 */
using CALBETOR.Core.Geometry;
using BioAssemblyBot.Core.Physical;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace BioAssemblyBot.Core.Calibration.RingLight
{
    [Serializable]
    public class MeasureRingLightCalibration
    {
        public MeasureRingLightCalibration()
        {
            HighSpeed = 150;
            LowSpeed = 30;
            HighAcceleration = 300;
            LowAcceleration = 10;
        }

        [XmlAttribute]
        public double HighSpeed
        {
            get;
            set;
        }

        [XmlAttribute]
        public double HighAcceleration
        {
            get;
            set;
        }

        [XmlAttribute]
        public double LowSpeed
        {
            get;
            set;
        }

        [XmlAttribute]
        public double LowAcceleration
        {
            get;
            set;
        }

        /// <summary>
        /// The constructor does not set this array, so it stays null until assigned or read from
        /// XML.
        /// </summary>
        public RingLightPosition[] RingLightPositions
        {
            get;
            set;
        }
        
        /// <summary>
        /// Returns the first entry whose ToolType matches. It returns null when the array is null
        /// or holds no match. If tool types repeat, later duplicates are never returned.
        /// </summary>
        public RingLightPosition RingLightPosition(ToolType toolType)
        {
            return RingLightPositions?.FirstOrDefault(f => f.ToolType == toolType);
        }
    }

    [Serializable]
    public class RingLightPosition
    {
        [XmlAttribute]
        public ToolType ToolType { get; set; }
        public double DistanceToCurePoint { get; set; }
        public List<SixAxisPoint> PathFromHomeToSensorSafety = new List<SixAxisPoint>();
        /// <summary>
        /// A public field, not a property; XmlSerializer writes public fields too, so it is still
        /// saved.
        /// </summary>
        public SixAxisPoint SensorReadingPosition;
        public Point3d PrintALayerCureALayerCuringOffset { get; set; }
        public double PrintALayerCureALayerCuringAcceleration { get; set; }
        public string SensorId { get; set; }
        public string IoDeviceId { get; set; }
        public int MaxHoursBetweenCalibrations;
        
        public RingLightPosition()
        {
            DistanceToCurePoint = 24;
            PrintALayerCureALayerCuringOffset = new Point3d(0.0f, 0.0f, 2.0f);
            PrintALayerCureALayerCuringAcceleration = 650.0f;

            // Replaces the list already created by the field initializer, so the path starts empty
            // either way.
            PathFromHomeToSensorSafety = new List<SixAxisPoint>();
            
            // Default sensor reading pose made from two Point3d triples; calibration data read
            // into the object replaces it.
            SensorReadingPosition = new SixAxisPoint(
                new Point3d(12.56, -20.33, -234.51),
                new Point3d(0.0f, 0.0f, -180.0f));

            SensorId = "Master";
            IoDeviceId = "Master";
            MaxHoursBetweenCalibrations = 100;
        }
    }
}

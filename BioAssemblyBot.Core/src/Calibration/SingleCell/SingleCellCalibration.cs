/*
 * Gathers single-cell dispensing settings: timeouts, retries and failure limits, speed and
 * acceleration pairs for moves into and out of wells and the waste station, shuffle and autofocus
 * motion, camera and tip-extension values, and a service address. SingleCellMockResult carries
 * canned per-well outcomes, each keyed by row, column and attempt, with an optional failure type.
 * Properties and public fields both reach XML. Only members marked XmlAttribute become attributes;
 * the rest become child elements.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using CALBETOR.SingleCellDispense.Core.Models.Responses;

namespace BioAssemblyBot.Core.Calibration.SingleCell
{
    [Serializable]
    public sealed class SingleCellCalibration
    {
        public String Identifier;
        /// <summary>
        /// Written as 3 * 60 * 1000, giving 180000, so the factors stay visible.
        /// </summary>
        public Int32 Timeout { get; set; } = 3 * 60 * 1000;
        public Int32 InitRetryAttemptMax { get; set; } = 5;
        public Int32 NoiseLevelThreshold { get; set; } = 175;
        public Int32 MaxAllowedMaterialExtrusionFailures { get; set; } = 5;
        public Int32 NumberOfFailedMaterialExtrusionsPerClog { get; set; } = 5;
        public Int32 MaxAllowedMaterialRecognitionFailures { get; set; } = 100;

        [XmlAttribute]
        public Double WashSpeed { get; set; } = 664;
        [XmlAttribute]
        public Double WashAcceleration { get; set; } = 3200;
         
        [XmlAttribute]
        public Double MoveInToWellSpeed { get; set; } = 200;
        [XmlAttribute]
        public Double MoveInToWellAcceleration { get; set; } = 75;
         
        [XmlAttribute]
        public Double MoveOutOfWellSpeed { get; set; } = 200;
        [XmlAttribute]
        public Double MoveOutOfWellAcceleration { get; set; } = 75;
        
        [XmlAttribute]
        public Double DispenseIntoWellShuffleSpeed { get; set; } = 10;
        [XmlAttribute]
        public Double DispenseIntoWellShuffleAcceleration { get; set; } = 5;
        /// <summary>
        /// Single rather than Double, like the waste station termination below, so a value read
        /// from XML must fit a float.
        /// </summary>
        [XmlAttribute]
        public Single  DispenseIntoWellShuffleHeightTermination { get; set; } = 1;
        
        
        [XmlAttribute]
        public Double WasteStationShuffleSpeed { get; set; } = 10;
        [XmlAttribute]
        public Double WasteStationShuffleAcceleration { get; set; } = 5;
        [XmlAttribute]
        public Single DispenseIntoWasteStationShuffleHeightTermination { get; set; } = 1;
         
         
        [XmlAttribute]
        public Double MoveInToWasteStationSpeed { get; set; } = 200;
        [XmlAttribute]
        public Double MoveInToWasteStationAcceleration { get; set; } = 75;
         
        [XmlAttribute]
        public Double MoveOutOfWasteStationSpeed { get; set; } = 200;
        [XmlAttribute]
        public Double MoveOutOfWasteStationAcceleration { get; set; } = 75;
        
        [XmlAttribute]
        public Double AutoFocusSpeed { get; set; } = 1000;
        [XmlAttribute]
        public Double AutoFocusAcceleration { get; set; } = 1600;
        
        public bool ClogBurstAllowed { get; set; } = true;
        
        public bool CellSensorXZAutoFocusAllowed { get; set; } = true;
        
        public bool CellSensorYAutoFocusAllowed { get; set; } = true;
        
        /// <summary>
        /// This distance, the two tip-extension seconds values and the hover time have no
        /// initializer, so they default to zero.
        /// </summary>
        public float CellSensorApproachDistance;

        public int CameraNumberRetries = 3;
        /// <summary>
        /// Width 480 and height 640 by default; the stage provider's Camera class uses 2028 for
        /// height instead.
        /// </summary>
        public int CameraImageWidth = 480;
        public int CameraImageHeight = 640;

        public double TipExtensionWorkflowDispenseIntoWellNumberOfSeconds;
        public float TipExtensionWorkflowDispenseIntoWellPressureInMillibar = 12;
        public double TipExtensionWorkflowDispenseIntoWasteStationNumberOfSeconds;
        public float TipExtensionWorkflowDispenseIntoWasteStationPressureInMillibar = 12;
        
        public int DispenseMaximumBeforeGivingUpNumberOfSeconds { get; set; } = 10;
        
        public double HoverOverWellNumberOfSeconds;

        public String ServiceAddress { get; set; }

        /// <summary>
        /// The stage transform handed to the tool (api/transform); empty unless a file sets it.
        /// </summary>
        public double[] StageTransform { get; set; }
        
        public bool WasteFirstSuccessfulTipExtensionDispenseIntoWellPlate { get; set; }
        
        /// <summary>
        /// The holder is created by this initializer, but the holder's own list is not.
        /// </summary>
        public SingleCellMockResult SingleCellMockResult = new SingleCellMockResult();

        public SingleCellCalibration()
        {
        }
    }
    
    [Serializable]
    public sealed class SingleCellMockResult
    {
        /// <summary>
        /// Null until assigned or read from XML, so check it before enumerating.
        /// </summary>
        public List<MockedWellResult> MockedWellResults { get; set; }

        public SingleCellMockResult()
        {
        }
    }

    [Serializable]
    public sealed class MockedWellResult
    {
        /// <summary>
        /// Row, Column and Attempt together identify which well and attempt a mocked result applies
        /// to; nothing here rejects duplicates.
        /// </summary>
        [XmlAttribute]
        public int Row;
        
        [XmlAttribute]
        public int Column;
        
        [XmlAttribute]
        public int Attempt;

        /// <summary>
        /// Nullable and not an attribute, so it is handled as a child element; a null value carries
        /// no failure type.
        /// </summary>
        public DispenseFailureType? Failure;

        [XmlAttribute]
        public float DispenseTimeInSeconds;

        public MockedWellResult()
        {
        }
    }
}

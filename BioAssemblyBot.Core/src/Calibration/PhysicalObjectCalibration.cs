/*
 * Gathers every kind of calibrated physical object into one container of typed arrays, with
 * attributes for both XML and data-contract serialization. The constructor gives eight of the nine
 * arrays a zero-length starting value.
 */
using System;
using System.Xml.Serialization;
using BioAssemblyBot.Core.Physical;
using Newtonsoft.Json;
using System.Runtime.Serialization;
using CALBETOR.Core.Geometry;
using BioAssemblyBot.Core.Calibration.PhysicalObject;
using BioAssemblyBot.Core.Physical.ModularStage;

namespace BioAssemblyBot.Core.Calibration
{
    [Serializable]
    [DataContract]
    public sealed class PhysicalObjectCalibration
    {
        /// <summary>
        /// Every array starts empty so callers can enumerate them, with one exception noted below.
        /// </summary>
        public PhysicalObjectCalibration()
        {
            // Zero-length arrays mean a new object, or one read from XML that lacks an element,
            // can still be enumerated without a null check.
            Robots = new Robot[0];
            Stages = new Stage[0];
            StagesV2 = new StageV2[0];
            Tools = new Tool[0];
            WellPlates = new WellPlate[0];
            VisionTipDetectors = new VisionTipDetector[0];
            MediaContainers = new MediaContainer[0];
            ModularStageInsertSets = new ModularStageInsertSet[0];
        }

        
        /// <summary>
        /// Stages and StagesV2 are separate arrays of different element types, and both start
        /// empty.
        /// </summary>
        public Stage[] Stages { get; set; }

        public StageV2[] StagesV2 { get; set; }

        public Robot[] Robots { get; set; }
        
        public Tool[] Tools { get; set; }

        public VisionTipDetector[] VisionTipDetectors { get; set; }
        
        public WellPlate[] WellPlates { get; set; }
        
        /// <summary>
        /// The constructor leaves this array null, unlike the others, so check it before
        /// enumerating.
        /// </summary>
        public HepaFilter[] HepaFilters { get; set; }

        public MediaContainer[] MediaContainers { get; set; }

        public ModularStageInsertSet[] ModularStageInsertSets { get; set; }
    }
}

/*
 * Holds one tool type's behavior limits. These are an optional bounding box taken from a
 * calibration boundary, lists of crossover and entry points, and flags saying which gantry moves,
 * workflows, homing or door movements it stops. Each door flag has a matching CALBETOR identifier
 * string. Everything except the tool type can be changed after construction.
 */
using CALBETOR.Core.Geometry;
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.Physical;
using System.Collections.Generic;

namespace BioAssemblyBot.Core
{
    public sealed class BehaviorBound
    {
        /// <summary>
        /// The tool type is fixed at construction and exposed through the read-only ToolType
        /// property.
        /// </summary>
        private readonly ToolType _toolType;
        public BehaviorBound(
            ToolType toolType,
            CalibrationBoundary calibrationBoundary,
            List<CrossoverPoint> crossoverPoints,
            List<EntryPoint> entryPoints,
            bool stopsLinkGantryMovement,
            bool stopsBioStorageBotGantryMovement,
            bool stopsPickandPlaceWorkflow,
            bool stopsMoveToHome,
            bool stopsImagerDoorMovement,
            bool stopsIncubatorDoorMovement,
            bool stopsMicroscopeDoorMovement,
            string imagerCALBETORIdentifier,
            string incubatorCALBETORIdentifier,
            string microscopeCALBETORIdentifier
            )
        {
            _toolType = toolType;
            // BoundingBox is set only when both the boundary and its box are non-null; otherwise
            // it stays null.
            if (calibrationBoundary?.BoundingBox != null)
            {
                BoundingBox = calibrationBoundary.BoundingBox;
            }
            StopsLinkGantryMovement = stopsLinkGantryMovement;
            StopsBioStorageBotGantryMovement = stopsBioStorageBotGantryMovement;
            StopsPickAndPlaceWorkflow = stopsPickandPlaceWorkflow;
            StopsMoveToHome = stopsMoveToHome;
            // Each door flag is stored next to the identifier of the same device, so the pairs
            // keep matching.
            StopsImagerDoorMovement = stopsImagerDoorMovement; 
            ImagerCALBETORIdentifier = imagerCALBETORIdentifier;
            StopsIncubatorDoorMovement = stopsIncubatorDoorMovement;
            IncubatorCALBETORIdentifier = incubatorCALBETORIdentifier;
            StopsMicroscopeDoorMovement = stopsMicroscopeDoorMovement;
            MicroscopeCALBETORIdentifier = microscopeCALBETORIdentifier;
            // Both lists are stored by reference, so later changes the caller makes to them show
            // up here, and a null list stays null.
            CrossoverPoints = crossoverPoints;
            EntryPoints = entryPoints;
        }

        public ToolType ToolType
        {
            get { return _toolType; }
        }

        public bool StopsLinkGantryMovement { get; set; }

        public bool StopsBioStorageBotGantryMovement { get; set; }

        public bool StopsPickAndPlaceWorkflow { get; set; }

        public bool StopsMoveToHome { get; set; }

        public bool StopsImagerDoorMovement { get; set; }

        public string ImagerCALBETORIdentifier { get; set; }

        public bool StopsIncubatorDoorMovement { get; set; }

        public string IncubatorCALBETORIdentifier { get; set; }

        public bool StopsMicroscopeDoorMovement { get; set; }

        public string MicroscopeCALBETORIdentifier { get; set; }

        public BoundingBox BoundingBox { get; set; }

        public List<CrossoverPoint> CrossoverPoints { get; set; }

        public List<EntryPoint> EntryPoints { get; set; }
    }
}

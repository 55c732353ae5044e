using BioAssemblyBot.Core.Physical;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

#pragma warning disable CS1570 // XML comment has badly formed XML
namespace BioAssemblyBot.Core.Calibration
{
    /// <summary>
    /// Represents properties needed to perform physical behaviors at a location.
    /// </summary>
    [Serializable()]
    public sealed class BehaviorBoundCalibration
    {
        /// <summary>
        /// Gets or sets the tool that needs to be on when passing through the point.
        /// </summary>
        /// <value>The tool for the Entry Point.</value>
        [XmlAttribute()]
        public ToolType ToolType { get; set; }

        /// <summary>
        /// Gets or sets the bounding box for tool collisions.
        /// </summary>
        /// <value>
        /// The full calibration boundary box. Containing min and max arrays of a 
        /// single axis value.
        /// </value>
        public CalibrationBoundary CalibrationBoundingBox { get; set; }

        /// <summary>
        /// Gets or sets the CALBETOR create identifier of the imager to open the door of when passing through a bounding box point.
        /// </summary>
        /// <value>
        /// The imager CALBETORIdentifier.
        /// </value>
        [XmlAttribute()]
        public string ImagerCALBETORIdentifier { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the incubator CALBETOR create identifier of the incubator to open the door of when passing through a bounding box point.
        /// </summary>
        /// <value>
        /// The incubator CALBETORIdentifier.
        /// </value>
        [XmlAttribute()]
        public string IncubatorCALBETORIdentifier { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the microscope CALBETOR create identifier of the microscope to open the door of when passing through a bounding box point.
        /// </summary>
        /// <value>
        /// The microscope CALBETORIdentifier.
        /// </value>
        [XmlAttribute()]
        public string MicroscopeCALBETORIdentifier { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the a list of crossover points defining where to route.
        /// </summary>
        /// <value>
        /// The entry point list.
        /// <value>
        public List<CrossoverPoint> CrossoverPoints { get; set; }


        /// <summary>
        /// Gets or sets the a list of entry points defining where to enter a bounding box.
        /// </summary>
        /// <value>
        /// The entry point list.
        /// <value>
        public List<EntryPoint> EntryPoints { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this LINK support services component stops
        /// LINK gantry movement.
        /// </summary>
        /// <value><c>true</c> if [stops link gantry movement]; otherwise, <c>false</c>.</value>
        [XmlAttribute()]
        public bool StopsLinkGantryMovement { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this LINK support services component stops BioStorageBot
        /// gantry movement.
        /// </summary>
        /// <value><c>true</c> if [stops link gantry movement]; otherwise, <c>false</c>.</value>
        [XmlAttribute()]
        public bool StopsBioStorageBotGantryMovement { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this LINK support services component stops the
        /// pick and place of media.
        /// </summary>
        /// <value><c>true</c> if [stops pick and place workflow]; otherwise, <c>false</c>.</value>
        [XmlAttribute()]
        public bool StopsPickAndPlaceWorkflow { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this LINK support services component stops move to home workflow.
        /// </summary>
        /// <value><c>true</c> if [stops move to home]; otherwise, <c>false</c>.</value>
        [XmlAttribute()]
        public bool StopsMoveToHome { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this
        /// LINK imager support services component stops
        /// the movement of the imagers door from opening
        /// or closing.
        /// </summary>
        /// <value>
        ///   <c>true</c> if [stops imager door movement]; otherwise, <c>false</c>.
        /// </value>
        [XmlAttribute()]
        public bool StopsImagerDoorMovement { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this
        /// LINK incubator support services component stops
        /// the movement of the incubator door from opening
        /// or closing.
        /// </summary>
        /// <value>
        ///   <c>true</c> if [stops incubator door movement]; otherwise, <c>false</c>.
        /// </value>
        [XmlAttribute()]
        public bool StopsIncubatorDoorMovement { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this
        /// LINK microscope support services component stops
        /// the movement of the microscope door from opening
        /// or closing.
        /// </summary>
        /// <value>
        ///   <c>true</c> if [stops microscope door movement]; otherwise, <c>false</c>.
        /// </value>
        [XmlAttribute()]
        public bool StopsMicroscopeDoorMovement { get; set; }
    }
}

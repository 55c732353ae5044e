using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using log4net;
using System.IO.Compression;
using CALBETOR.Core.Geometry;
using BioAssemblyBot.Core.Action.Parameters;
using BioAssemblyBot.Core.Materials;
using BioAssemblyBot.Core.Print;

namespace BioAssemblyBot.Core.Provider
{
    /// <summary>
    /// A stored print project and its settings, materials and geometry.
    /// </summary>
    public interface IProject
    {
        Guid Id { get; }
        string ProjectName { get; }
        Version ProjectFileVersion { get; }
        int NumberOfFabricatedEntities { get; }

        /// <summary>
        /// When the robot received the print from the BioPrinter
        /// </summary>
        DateTime ReceivedAt { get; }
        string Submitter { get; }
        /// <summary>
        /// Location of .me file
        /// </summary>
        string FullFilePath { get; }
        /// <summary>
        /// Whether the extrusion paths are concurrent in the entire project
        /// </summary>
        bool IsConcurrent { get; }
        /// <summary>
        /// Setting in which tip measurements are reused. UNKNOWN setting results in determining the value
        /// by analyzing the project.
        /// </summary>
        TipMeasurementReuse ReuseTipMeasurements { get; set; }
        /// <summary>
        /// If multiple materials are loaded into same bay, combine the material assignments
        /// together into a standard material definition for printing. Source of <see cref="MaterialProperty"/>s for printing.
        /// This does not guarantee all material properties will be found in a set,
        /// just an indication that there may be some of them.
        /// </summary>
        CombineMaterialAssignments CombineMaterialAssignments { get; set; }
        bool MeasureTipsOnEveryToolChange { get; }
        MovementBetweenLayers MovementBetweenLayers { get; }
        string SelectedObjectAsContainer { get; }
        /// <summary>
        /// Highest container Z, bounded below by lowerBoundZ.
        /// </summary>
        double MaxContainerZ(double lowerBoundZ);
        TemperatureControlType TemperatureControl { get; }
        double Temperature { get; }
        bool IsMultiAxisTipDetect { get; }
        IList<MaterialProperty> MaterialProperties { get; }
        IEnumerable<MaterialBayAssignment> MaterialAssignments { get; }

        /// <summary>
        /// Geometry entries pair a name with raw bytes.
        /// </summary>
        List<Tuple<string, byte[]>> Solids { get; }
        List<Tuple<string, byte[]>> Tubes { get; }
        List<Tuple<string, byte[]>> Containers { get; }
        /// <summary>
        /// Settable, so the transform can change after the project loads.
        /// </summary>
        AffineTransformation3d PrintTransform { get; set; }
        bool IsPrintedIntoWellPlate { get; }
        string SelectedWellPlate { get; set; }

        /// <summary>
        /// Returns whether the project was deleted.
        /// </summary>
        bool Delete();
        void SaveMetaDataToDisk();
        void SaveMaterials();
        void SaveMaterialAssignments(IEnumerable<MaterialBayAssignment> assignments);
        void SaveSelectedMicroplate(string microplateName);
    }

    /// <summary>
    /// Gives access to the known print projects.
    /// </summary>
    public interface IProjectProvider
    {
        IList<IProject> Projects { get; }
    }
}

using CALBETOR.Core.Geometry;

namespace Calbetor.Data.TissueAssembly
{
    /// <summary>
    /// Represents a source for organic material or organoid components used in the tissue assembly
    /// process.
    /// </summary>
    public sealed class TissueComponentSource
    {
        /// <summary>
        /// Gets or sets a value specifying the name (or ID) of the tissue assembly site.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets a value specifying the name of the pathways in the context store that should
        /// be used when approaching and departing the site. If no value is specified, the no
        /// pathways will be executed.
        /// </summary>
        public string ApproachPathName { get; set; }

        /// <summary>
        /// Gets or sets a value specifying the name of the pathways in the context store that should
        /// be used when departing the site. If no value is specified, the no
        /// pathways will be executed.
        /// </summary>
        public string DepartPathName { get; set; }

        /// <summary>
        /// Gets or sets a value specifying the 'Tool Placement' of the material depot stage
        /// such that the top surface of the container is easily accessed without obstructions.
        /// </summary>
        public SixAxisPoint ToolPlacementBeforePicking { get; set; }

        /// <summary>
        /// Specifies how far (in Z) to lower the tool after arriving at the FIRST picking site
        /// to detect the presence of a component.
        /// </summary>
        public double LowerToDetectDistance { get; set; }

        /// <summary>
        /// Specifies how far (in Z) to lower the tool after successfully detecting a component
        /// to complete the 'site picking' operation.
        /// </summary>
        public double LowerToPickDistance { get; set; }
    }
}

namespace BAB_Service_Lib.ServiceMethodImplementations
{
    using BioAssemblyBot.Core.Action.Parameters;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    ///     Keeps the projects the device was given and the print job it is running.
    /// </summary>
    public sealed class QuaviDexBasicService
    {
        private readonly Dictionary<Guid, ZensazaProjectArchive> _projects = new Dictionary<Guid, ZensazaProjectArchive>();

        /// <summary>
        ///     Gets the project of the print job started last, null before any.
        /// </summary>
        public ZensazaProjectArchive CurrentProject { get; private set; }

        /// <summary>
        ///     Gets the texts of the material-load messages sent, oldest first.
        /// </summary>
        public List<string> MaterialLoadMessages { get; } = new List<string>();

        /// <summary>
        ///     Adds a project, replacing one with the same Id.
        /// </summary>
        public void AddProject(ZensazaProjectArchive project) => _projects[project.Id] = project;

        /// <summary>
        ///     Starts the print job of an added project.
        /// </summary>
        public void StartPrintJob(Guid projectId, TipMeasurementReuse tipMeasurementReuse, CombineMaterialAssignments combineMaterialAssignments, string requestedBy)
        {
            if (!_projects.TryGetValue(projectId, out var project))
            {
                throw new InvalidOperationException("No project " + projectId + " was added.");
            }

            CurrentProject = project;
        }

        /// <summary>
        ///     Records which materials the running job needs loaded, one per material of its project.
        /// </summary>
        public void SendMaterialLoadMessage(TipMeasurementReuse tipMeasurementReuse, CombineMaterialAssignments combineMaterialAssignments)
        {
            if (CurrentProject == null)
            {
                throw new InvalidOperationException("No print job was started.");
            }

            MaterialLoadMessages.Add(string.Join(", ", CurrentProject.MaterialProperties.Select((m, tool) => $"tool {tool}: {m.Material?.Name ?? m.Id.ToString()}")));
        }
    }
}

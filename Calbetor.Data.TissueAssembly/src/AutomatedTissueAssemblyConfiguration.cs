using CALBETOR.Core.Geometry;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Calbetor.Data.TissueAssembly
{
    /// <summary>
    /// Stores information about the configuration and calibrated setup of the CALBETOR workstation
    /// tasked with performing automated tissue assembly.
    /// </summary>
    public sealed class AutomatedTissueAssemblyConfiguration
    {
        #region Parameters
        // ---------------------------------------------------------------------------------------------
        public bool IsDiagnosticOutputEnabled { get; set; }

        /// <summary>
        /// Specifies the minimum extreme XYZ point of the 3D working volume of the workstation,
        /// sometimes called the "working area" of the workstation.
        /// </summary>
        public Point3d WorkingAreaMinPoint { get; set; }

        /// <summary>
        /// Specifies the maximum extreme XYZ point of the 3D working volume of the workstation,
        /// sometimes called the "working area" of the workstation.
        /// </summary>
        public Point3d WorkingAreaMaxPoint { get; set; }

        /// <summary>
        /// Specifies the base URI to use when instantiation a new instance of
        /// <see cref="TissueGripperDriver"/>.
        /// </summary>
        public string TissueGripperServiceBaseUri { get; set; } =
            "http://203.0.113.200:5000";

        #region Tissue Assembly
        /// <summary>
        /// Specifies the base URI to use when instantiation a new instance of
        /// <see cref="TissueAssemblyDriver"/>.
        /// </summary>
        /// <remarks>
        /// A 'Tissue Assembly Service' must be hosted at this URI in order for tissue assembly to be
        /// performed.
        /// </remarks>
        public string TissueAssemblyInferenceServiceBaseUri { get; set; } = "http://localhost:5000";

        /// <summary>
        /// Specifies the base URI to use when instantiating a new instance of
        /// <see cref="TissueAssemblyWorkstationDriver"/>.
        /// </summary>
        /// <remarks>
        /// An CALBETOR registry service (CALBETOR.Services.ant file) must be hosted at this URI in order
        /// for tissue assembly to be performed.
        /// </remarks>
        public string TissueAssemblyWorkstationServiceUri { get; set; } =
            "http://203.0.113.201:6271/graphql";

        /// <summary>
        /// Defaults to an empty list so that a new instance, or a file without this key, yields no
        /// sources rather than null. An explicit null in the JSON still replaces it.
        /// </summary>
        public List<TissueComponentSource> ComponentSources { get; set; } = new List<TissueComponentSource>();
        /// <summary>
        /// Specifies the tolerance distance used when moving the CALBETOR tissue gripper to a remote
        /// site.
        /// </summary>
        public double TissueGripperPositionTolerance { get; set; } = 2.0;

        /// <summary>
        /// Specifies how close the tissue gripper must approach a source (site) before corrective
        /// movements are determined to be too small, triggering an error condition.
        /// </summary>
        public double MinimumTissueGripperCorrectiveMovementDistance { get; set; } = 0.25;

        /// <summary>
        /// Specifies how close the tissue gripper must approach a source (site) before corrective
        /// movements are determined to be too small, triggering an error condition.
        /// </summary>
        public double MaximumTissueGripperDistanceFromSource { get; set; } = 3;

        /// <summary>
        /// Specifies the PWM frequency to use when driving the tissue gripper pump.
        /// </summary>
        public int TissueGripperPumpPwmFrequency { get; set; } = 10_000;

        /// <summary>
        /// Specifies the amount of time, in seconds, to prime the tissue gripper pump.
        /// </summary>
        public double TissueGripperPumpPrimingDurationSeconds { get; set; } = 45;

        /// <summary>
        /// Specifies the duty cycle to use when priming the gripper pump.
        /// </summary>
        public double TissueGripperPumpPrimingDutyCycle { get; set; } = 0.5;

        /// <summary>
        /// Specifies the movement speed to use when picking from a source.
        /// </summary>
        public double TissueGripperPickSpeed { get; set; } = 1;

        /// <summary>
        /// Specifies the movement speed to use when carrying a grasped component to a site.
        /// </summary>
        public double TissueGripperCarrySpeed { get; set; } = 5;

        /// <summary>
        /// Specifies the duty cycle to use when the tissue gripper pump attempts a pick.
        /// </summary>
        public double TissueGripperPickPumpDutyCycle { get; set; } = 0.65;

        /// <summary>
        /// Specifies the amount of time to execute a pump pick.
        /// </summary>
        public double TissueGripperPickPumpDurationSeconds { get; set; } = 10;

        /// <summary>
        /// Specifies the duty cycle applied to the tissue gripper pump when placing a component
        /// at a tissue assemblage site.
        /// </summary>
        public double TissueGripperPlacePumpDutyCycle { get; set; } = 0.50;

        /// <summary>
        /// Specifies the amount of time, in seconds, that the tissue gripper pump must operate to
        /// complete a successful placement action.
        /// </summary>
        public double TissueGripperPlacePumpDurationSeconds { get; set; } = 10;

        /// <summary>
        /// Specifies how far (in Z) the tip moves into the assembly surface while the component is
        /// pumped off; 0 leaves the tip where it is.
        /// </summary>
        public double MillimetersToPushTheTipIntoTheAssemblySurface { get; set; }

        /// <summary>
        /// Specifies the 6-axis point used to place the tissue gripper in an ideal location prior
        /// to initiating an assembly operation. For example, near the center of the working volume.
        /// </summary>
        public SixAxisPoint StorageBayTissueGripperPlacement { get; set; }

        /// <summary>
        /// Specifies the 6-axis point used to place the tissue gripper in an ideal location prior
        /// to priming the pump.
        /// </summary>
        public SixAxisPoint TissueGripperPumpPrimingPlacement { get; set; }

        /// <summary>
        /// Specifies a list of sites where organoid / organic matter may be positioned by the tissue
        /// gripper at the behest of a tissue assembly operation.
        /// </summary>
        /// <remarks>
        /// This list must NOT be null when used with a 'Tissue Assembly Service'. It can be an
        /// empty list but it may not be null.
        /// </remarks>
        public List<TissueAssemblySite> AssemblySites { get; set; } = new List<TissueAssemblySite>();

        #endregion
        // ---------------------------------------------------------------------------------------------

        /// <summary>
        /// Loads the json configuration data from the specified file path.
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="cancelToken"></param>
        /// <returns>
        /// A task which represents the asynchronous loading operation whose result is the
        /// tissue assembly configuration data in json form from the specified file path.
        /// </returns>
        /// <exception cref="ArgumentException"/>
        /// <exception cref="FileNotFoundException"/>
        /// <exception cref="IOException"/>
        /// <exception cref="JsonException"/>
        public static Task<AutomatedTissueAssemblyConfiguration> LoadAsync(
            string filePath, CancellationToken cancelToken = new CancellationToken())
        {
            // A null, empty or whitespace-only path is rejected before any file access, so the
            // message can quote the bad value without a lookup.
            if (string.IsNullOrWhiteSpace(filePath))
            {
                throw new ArgumentException(
                    $"Invalid tissue assembly configuration file path '{filePath}'");
            }

            // This check and the read that follows are separate steps, so a file removed in
            // between surfaces as an IOException from ReadAllText rather than the
            // FileNotFoundException thrown here.
            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException(
                    $"Tissue assembly configuration file does not existat path: '{filePath}'");
            }

            string json = File.ReadAllText(filePath);
            // Newtonsoft.Json leaves any property missing from the file at its initializer value,
            // so an older file keeps the default URIs, speeds and empty lists. An explicit null in
            // the file still overwrites a list with null, including AssemblySites, which must not
            // be null for a Tissue Assembly Service. A file whose whole content is the JSON
            // literal null makes the result null rather than throwing.
            AutomatedTissueAssemblyConfiguration result = JsonConvert.DeserializeObject<AutomatedTissueAssemblyConfiguration>(json);
            // The read and parse run synchronously on the calling thread before the task is
            // returned. The cancellation token is never checked, so a caller cannot abort a slow
            // read, and errors are thrown directly rather than surfaced through the returned task.
            return Task.FromResult(result);
        }

        /// <summary>
        /// Saves the current tissue assembly configuration instance to the spcified file path
        /// as a json text file.
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="cancelToken"></param>
        /// <returns>
        /// A task which represents the asynchronous save operation.
        /// </returns>
        /// <exception cref="ArgumentException"/>
        public Task SaveAsync(string filePath, CancellationToken cancelToken = new CancellationToken())
        {
            // Only the path text is validated here; a missing directory or a denied write surfaces
            // as the exception from File.WriteAllText.
            if (string.IsNullOrWhiteSpace(filePath))
            {
                throw new ArgumentException(
                    $"Invalid tissue assembly configuration file path '{filePath}'");
            }

            // Default serializer settings write every public property, including null ones,
            // without indentation. Reloading that output therefore restores explicit nulls exactly
            // as saved, and a null AssemblySites stays null across a round trip.
            string json = JsonConvert.SerializeObject(this);
            // WriteAllText creates the file or overwrites it in full. A failure partway through
            // the write can leave a truncated file, which a later LoadAsync rejects with a
            // JsonException.
            File.WriteAllText(filePath, json);
            // As with LoadAsync, the work has already finished synchronously when this completed
            // task is returned, and the token is ignored.
            return Task.CompletedTask;
        }

        #endregion
    }
}

/*
 * Changes one property of a material inside a project. When that project is the one the print
 * provider is working on, it also pushes the new value to the hardware.
 * ProjectMaterialPropertyChange carries the project id, the material id, the property and the new
 * value as a boxed object. The constructor builds requirements: the providers and the change must
 * exist, both ids must be set and found, and each property has range checks against the read-only
 * calibration. Execute writes the value into the project's material and saves it when persistence
 * is enabled. It returns early if the printer's project is a different one; otherwise it updates a
 * temperature tool or the dispenser pressures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Provider;
using log4net;
using Orchestration = BioAssemblyBot.Core.Orchestration.Components.Orchestration;

namespace BioAssemblyBot.Core.Orchestration.Materials
{
    /// <summary>
    /// Describes a single requested change. The value is kept boxed as object so that one type can
    /// carry the value for any property.
    /// </summary>
    public sealed class ProjectMaterialPropertyChange
    {
        public ProjectMaterialPropertyChange(Guid projectId, Guid materialId, ProjectMaterialProperty property, object newValue)
        {
            ProjectId = projectId;
            MaterialId = materialId;
            Property = property;
            NewValue = newValue;
        }

        public Guid ProjectId { get; }
        public Guid MaterialId { get; }
        public ProjectMaterialProperty Property { get; }

        /// <summary>
        /// This uses an unboxing cast, so T must match the boxed type exactly. For example, a boxed
        /// int read as double throws InvalidCastException instead of being converted.
        /// </summary>
        public T GetNewValue<T>() => (T) NewValue;
        public object NewValue { get; }
    }

    public class SetProjectMaterialPropertyOrchestration : Components.Orchestration
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(SetProjectMaterialPropertyOrchestration));

        private readonly IPhysicalProvider _physical;
        private readonly IProjectProvider _projects;
        private readonly IPrintProvider _printer;
        /// <summary>
        /// The change to apply. Its Property decides both the validation rules built in the
        /// constructor and the branch that Execute takes.
        /// </summary>
        private readonly ProjectMaterialPropertyChange _change;

        public SetProjectMaterialPropertyOrchestration(IPhysicalProvider physical, IProjectProvider projects, IPrintProvider printer, ProjectMaterialPropertyChange change)
            : base(nameof(SetProjectMaterialPropertyOrchestration), 10, false, null, OrchestratalPriorityLevel.Background, false)
        {
            _physical = physical;
            _projects = projects;
            _printer = printer;
            _change = change;

            // The project and material checks query the provider each time they are evaluated. The
            // existence check uses Any, but the material check finds the project with First, which
            // throws when no project has the id.
            var requirements = new List<OrchestrationValidation>
            {
                new OrchestrationValidation(() => _physical != null, $"The physical provider must be set before calling {nameof(SetProjectMaterialPropertyOrchestration)}."),
                new OrchestrationValidation(() => _projects != null, $"The project provider must be set before calling {nameof(SetProjectMaterialPropertyOrchestration)}."),
                new OrchestrationValidation(() => _printer != null, $"The print provider must be set before calling {nameof(SetProjectMaterialPropertyOrchestration)}."),
                new OrchestrationValidation(() => _change != null, $"The change must be set before calling {nameof(SetProjectMaterialPropertyOrchestration)}."),
                new OrchestrationValidation(() => _change.ProjectId != Guid.Empty, $"The project id must be set before calling {nameof(SetProjectMaterialPropertyOrchestration)}."),
                new OrchestrationValidation(() => _projects.Projects.Any(x => x.Id == _change.ProjectId), $"The project '{_change.ProjectId}' must be in the project provider before calling {nameof(SetProjectMaterialPropertyOrchestration)}."),
                new OrchestrationValidation(() => _change.MaterialId != Guid.Empty, $"The material id must be set before calling {nameof(SetProjectMaterialPropertyOrchestration)}."),
                new OrchestrationValidation(() => _projects.Projects.First(x => x.Id == _change.ProjectId).MaterialProperties.Any(x => x.Material.Id == _change.MaterialId), $"The material '{_change.MaterialId}' must be in the project before calling {nameof(SetProjectMaterialPropertyOrchestration)}.")

            };

            // Each case reads the new value once, here, and its lambdas capture that local. The
            // calibration limits, by contrast, are read each time a check runs. Every supported
            // property reads the value as double, so NewValue must be a boxed double.
            switch (_change.Property)
            {
                case ProjectMaterialProperty.Pressure:
                    var pressure = _change.GetNewValue<double>();

                    // Pressure must lie between the dispenser's minimum and maximum, inclusive. It
                    // must also pass BigMath.IsMapped, which the message ties to fitting into a
                    // 16-bit unsigned integer.
                    requirements.Add(new OrchestrationValidation(() => pressure >= ReadOnlyCalibration.Dispenser.MinimumPressure, $"The material pressure '{pressure}'psi must be greater than or equal to {nameof(ReadOnlyCalibration.Dispenser.MinimumPressure)}."));
                    requirements.Add(new OrchestrationValidation(() => pressure <= ReadOnlyCalibration.Dispenser.MaximumPressure, $"The material pressure '{pressure}'psi must be less than or equal to {nameof(ReadOnlyCalibration.Dispenser.MaximumPressure)}."));
                    requirements.Add(new OrchestrationValidation(() => BigMath.IsMapped(pressure), $"The material pressure '{pressure}'psi must be mappable into a 16-bit unsigned integer."));

                    break;
                case ProjectMaterialProperty.SecondaryPressure:
                    var secondaryPressure = _change.GetNewValue<double>();

                    // Secondary pressure gets the same three checks as the main pressure, against
                    // the same dispenser limits.
                    requirements.Add(new OrchestrationValidation(() => secondaryPressure >= ReadOnlyCalibration.Dispenser.MinimumPressure, $"The secondary material pressure '{secondaryPressure}'psi must be greater than or equal to {nameof(ReadOnlyCalibration.Dispenser.MinimumPressure)}."));
                    requirements.Add(new OrchestrationValidation(() => secondaryPressure <= ReadOnlyCalibration.Dispenser.MaximumPressure, $"The secondary material pressure '{secondaryPressure}'psi must be less than or equal to {nameof(ReadOnlyCalibration.Dispenser.MaximumPressure)}."));
                    requirements.Add(new OrchestrationValidation(() => BigMath.IsMapped(secondaryPressure), $"The secondary material pressure '{secondaryPressure}'psi must be mappable into a 16-bit unsigned integer."));

                    break;
                case ProjectMaterialProperty.Temperature:
                    var temperature = _change.GetNewValue<double>();

                    // Only a lower bound is checked here. In Execute, the temperature is also
                    // checked against the tool's allowed range when the change reaches a running
                    // tool.
                    requirements.Add(new OrchestrationValidation(() => temperature >= ReadOnlyCalibration.RobotTemperature.TemperatureMinimum, $"The material temperature '{temperature}'°C must be greater than or equal to {nameof(ReadOnlyCalibration.RobotTemperature.TemperatureMinimum)}."));

                    break;
                case ProjectMaterialProperty.Speed:
                    var speed = _change.GetNewValue<double>();

                    // For example, with limits of 1 and 50 mm/s, a speed of 60 fails this upper
                    // check.
                    requirements.Add(new OrchestrationValidation(() => speed >= ReadOnlyCalibration.PrintJob.MinimumSpeed, $"The material speed '{speed}'mm/s must be greater than or equal to {nameof(ReadOnlyCalibration.PrintJob.MinimumSpeed)}."));
                    requirements.Add(new OrchestrationValidation(() => speed <= ReadOnlyCalibration.PrintJob.MaximumSpeed, $"The material speed '{speed}'mm/s must be less than or equal to {nameof(ReadOnlyCalibration.PrintJob.MaximumSpeed)}."));

                    // When the feature gate is off, a second maximum-speed requirement is added,
                    // and its message also shows the configured maximum.
                    if (!ReadOnlyCalibration.FeatureGates.DisablePrintingSpeedLimit)
                    {
                        requirements.Add(new OrchestrationValidation(() => speed <= ReadOnlyCalibration.PrintJob.MaximumSpeed, $"The setting the printing speed '{speed}'mm/s must be less than or equal to {nameof(ReadOnlyCalibration.PrintJob.MaximumSpeed)}={ReadOnlyCalibration.PrintJob.MaximumSpeed}."));
                    }

                    break;
                case ProjectMaterialProperty.Acceleration:
                    var acceleration = _change.GetNewValue<double>();

                    requirements.Add(new OrchestrationValidation(() => acceleration >= ReadOnlyCalibration.PrintJob.MinimumAcceleration, $"The material acceleration '{acceleration}'mm/s² must be greater than or equal to {nameof(ReadOnlyCalibration.PrintJob.MinimumAcceleration)}."));
                    requirements.Add(new OrchestrationValidation(() => acceleration <= ReadOnlyCalibration.PrintJob.MaximumAcceleration, $"The material acceleration '{acceleration}'mm/s² must be less than or equal to {nameof(ReadOnlyCalibration.PrintJob.MaximumAcceleration)}."));

                    // As with speed, turning the gate off adds a second upper-bound requirement
                    // whose message shows the numeric limit.
                    if (!ReadOnlyCalibration.FeatureGates.DisablePrintingSpeedLimit)
                    {
                        requirements.Add(new OrchestrationValidation(() => acceleration <= ReadOnlyCalibration.PrintJob.MaximumAcceleration, $"The material acceleration '{acceleration}'mm/s² must be less than or equal to {ReadOnlyCalibration.PrintJob.MaximumAcceleration}."));
                    }

                    break;
                case ProjectMaterialProperty.StartDelay:
                    var startDelay = _change.GetNewValue<double>();

                    // The start delay must lie within an inclusive range, given in milliseconds.
                    requirements.Add(new OrchestrationValidation(() => startDelay >= ReadOnlyCalibration.PrintJob.MinimumMaterialStartDelay, $"The material start delay '{startDelay}'ms must be greater than or equal to {nameof(ReadOnlyCalibration.PrintJob.MinimumMaterialStartDelay)}."));
                    requirements.Add(new OrchestrationValidation(() => startDelay <= ReadOnlyCalibration.PrintJob.MaximumMaterialStartDelay, $"The material start delay '{startDelay}'ms must be less than or equal to {nameof(ReadOnlyCalibration.PrintJob.MaximumMaterialStartDelay)}."));

                    break;
                default:
                    // An unsupported property gets a requirement that always fails, so the change
                    // cannot pass validation. Execute throws for such a property as well.
                    requirements.Add(new OrchestrationValidation(() => false, $"The material property '{_change.Property}' is not supported."));

                    break;
            }

            Requirements = requirements.AsReadOnly();
        }

        public override void Execute()
        {
            Status = OrchestratalStatus.Executing;

            try
            {
                // Both lookups use First, so they throw if the project or the material is no
                // longer there. The catch block then turns that into a Faulted status.
                var project = _projects.Projects.First(x => x.Id == _change.ProjectId);
                var material = project.MaterialProperties.First(x => x.Material.Id == _change.MaterialId);

                // The value is written into the in-memory project first. Later steps, including a
                // hardware failure, do not undo this assignment.
                switch (_change.Property)
                {
                    case ProjectMaterialProperty.Temperature:
                        // Temperature is stored on the material itself, while the other properties
                        // are stored on the project's material entry.
                        material.Material.Temperature = _change.GetNewValue<double>();

                        break;
                    case ProjectMaterialProperty.Pressure:
                        material.Pressure = _change.GetNewValue<double>();

                        break;
                    case ProjectMaterialProperty.SecondaryPressure:
                        material.SecondaryPressure = _change.GetNewValue<double>();

                        break;
                    case ProjectMaterialProperty.Speed:
                        material.Speed = _change.GetNewValue<double>();

                        break;
                    case ProjectMaterialProperty.Acceleration:
                        material.Acceleration = _change.GetNewValue<double>();

                        break;
                    case ProjectMaterialProperty.StartDelay:
                        material.StartDelay = _change.GetNewValue<double>();

                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }

                // Saving happens before any hardware update. So, when persistence is enabled, a
                // later exception still leaves the change saved.
                if (ReadOnlyCalibration.PrintJob.PersistMaterialChanges)
                {
                    project.SaveMaterials();
                    _logger.Info($"Changes to material '{material.Material.Name}' property '{_change.Property}' have been saved to '{_change.NewValue}'.");
                }

                //check and apply changes to printing settings
                if (_printer.PrintInfo.ProjectId != _change.ProjectId)
                {
                    // A change to a project other than the print provider's current one stops
                    // here, with only the project data updated.
                    Status = OrchestratalStatus.Finished;

                    return;
                }

                // If the changed material is the printer's last material, the value goes to the
                // tool on the robot. Otherwise, the code further down looks for a tool through the
                // loadout.
                if (_printer.PrintInfo.LastMaterialId == _change.MaterialId)
                {
                    switch (_change.Property)
                    {
                        case ProjectMaterialProperty.Speed:
                        case ProjectMaterialProperty.Acceleration:
                            // Currently do nothing.
                            break;
                        case ProjectMaterialProperty.Temperature:
                            // The code uses the robot's temperature tool holder. If there is none,
                            // it only logs a warning and the change stays in the project data.
                            var tempToolHolder = _physical.Robot.TemperatureToolHolder;
                            if (tempToolHolder == null)
                            {
                                _logger.Warn($"A material saved was changed for material '{material.Material.Name}', but a robot temperature tool was not loaded.");
                                break;
                            }

                            // The new temperature must lie within the holder's allowed range,
                            // inclusive. For example, with a range of 20 to 40, a value of 45
                            // throws and Status becomes Faulted, yet the material keeps 45 from
                            // the earlier write.
                            if (tempToolHolder.TemperatureMinimumAllowed > material.Material.Temperature ||
                                tempToolHolder.TemperatureMaximumAllowed < material.Material.Temperature)
                            {
                                throw new InvalidOperationException($"The material temperature '{material.Material.Temperature}'°C must be greater than or equal to {nameof(ReadOnlyCalibration.RobotTemperature.TemperatureMinimum)}.");
                            }

                            // The operation mode is read before Stop so that Start can resume in
                            // the same mode with the new setpoint, converted to float.
                            var mode = tempToolHolder.CurrentTemperatureOperationMode;
                            tempToolHolder.Stop();
                            tempToolHolder.Start(mode, (float)material.Material.Temperature);
                            
                            _logger.Info($"A material saved was changed, the current temperature print tool was restarted to '{material.Material.Temperature}.'");
                            break;
                        case ProjectMaterialProperty.Pressure:

                            // The pressure routing depends on the loadout. If the material is the
                            // secondary of any entry, index 0 is set to 0 and index 1 to the
                            // pressure. If it is a primary that has a secondary, index 0 gets the
                            // pressure and index 1 gets 0. Otherwise, only index 0 is set.
                            if (_printer.MaterialLoadOut.Any(x => x.SecondaryMaterial?.Material.Id == _change.MaterialId))
                            {
                                _physical.Dispenser.SetPressureAsync(0.0, 0);
                                _physical.Dispenser.SetPressureAsync(material.Pressure, 1);
                            }
                            else if (_printer.MaterialLoadOut.Any(x => x.PrimaryMaterial?.Material.Id == _change.MaterialId && x.SecondaryMaterial != null))
                            {
                                _physical.Dispenser.SetPressureAsync(material.Pressure, 0);
                                _physical.Dispenser.SetPressureAsync(0.0, 1);
                            }
                            else
                            {
                                _physical.Dispenser.SetPressureAsync(material.Pressure, 0);
                            }

                            _logger.Info($"A material saved was changed, the current pressure print tool was restarted to '{material.Pressure}psi.'");
                            break;
                        case ProjectMaterialProperty.SecondaryPressure:

                            // The secondary pressure is sent to index 1 only when the material is
                            // neither a secondary nor a primary paired with a secondary. In those
                            // two layouts nothing is sent, but the info message is still logged.
                            if
                            (!_printer.MaterialLoadOut.Any(x => x.SecondaryMaterial?.Material.Id == _change.MaterialId) &&
                             !_printer.MaterialLoadOut.Any(x => x.PrimaryMaterial?.Material.Id == _change.MaterialId && x.SecondaryMaterial != null))
                            {
                                _physical.Dispenser.SetPressureAsync(material.SecondaryPressure, 1);
                            }

                            _logger.Info($"A material saved was changed, the current secondary pressure print tool was restarted to '{material.SecondaryPressure}psi.'");
                            break;

                    }

                    // StartDelay has no case in the switch above, so it finishes here with only
                    // the project data changed.
                    Status = OrchestratalStatus.Finished;

                    return;
                }

                // The material is not the printer's last material. Only a temperature change is
                // applied, to a tool found through the loadout; every other property ends with the
                // project data alone.
                switch (_change.Property)
                {
                    case ProjectMaterialProperty.Temperature:
                        // Looks for a loadout entry whose primary material matches. Entries with
                        // no primary material are skipped.
                        var load = _printer.MaterialLoadOut.FirstOrDefault(x => x.PrimaryMaterial?.Material.Id == _change.MaterialId);
                        // The temperature tool is found by the storage bay number that matches the
                        // loadout position. When no entry or bay matches, the change stays in the
                        // project only.
                        var tempTool = load == null ? null : _physical.TemperatureStorageBays.FirstOrDefault(t => t.Number == load.Position);
                        if (tempTool == null)
                        {
                            _logger.Warn($"A material saved was changed for material '{material.Material.Name}', but a temperature tool was not loaded.");
                            break;
                        }

                        // This is the same inclusive range check as for the robot's tool, this
                        // time against the limits of the storage bay's holder.
                        var temperatureToolHolder = tempTool.TemperatureToolHolder;
                        if (temperatureToolHolder.TemperatureMinimumAllowed > material.Material.Temperature ||
                            temperatureToolHolder.TemperatureMaximumAllowed < material.Material.Temperature)
                        {
                            throw new InvalidOperationException($"The material temperature '{material.Material.Temperature}'°C must be greater than or equal to {nameof(ReadOnlyCalibration.RobotTemperature.TemperatureMinimum)}.");
                        }

                        // As above, the mode is kept across the Stop and Start that restart the
                        // holder with the new temperature.
                        var tempMode = temperatureToolHolder.CurrentTemperatureOperationMode;
                            temperatureToolHolder.Stop();
                            temperatureToolHolder.Start(tempMode, (float)material.Material.Temperature);
                            
                            _logger.Info($"A material saved was changed, the current temperature print tool was restarted to '{material.Material.Temperature}.'");
                        break;
                    case ProjectMaterialProperty.Pressure:
                    case ProjectMaterialProperty.SecondaryPressure:
                    case ProjectMaterialProperty.Speed:
                    case ProjectMaterialProperty.Acceleration:
                        break;
                }
            }
            catch (Exception exc)
            {
                // Failed lookups, out-of-range temperatures and hardware errors all end here. The
                // full exception goes to the log, the message goes to the exception event, and
                // Status becomes Faulted.
                _logger.Error($"Caught an exception in the {Name}. {exc}");

                FireOnExceptionThrown(new OrchestrationException(this, $"An unexpected error occurred in {Name}: {exc.Message}"));
                Status = OrchestratalStatus.Faulted;
                return;
            }

            // Execution reaches this point after the final switch, including when no temperature
            // tool was found in the loadout.
            Status = OrchestratalStatus.Finished;

        }

    }
}

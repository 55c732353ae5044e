/*
 * Validates the light, ring light and temperature sections of the calibration values held in
 * `_calibrationValues`, logging each problem and throwing a plain `Exception`. The light check
 * first ties imaging tools to a light controller power output and to arm assemblies. It then
 * builds four LINQ views of the arm assemblies and their nested irradiance formula lists, logs
 * every problem it finds and throws once at the end. The temperature check joins the error strings
 * returned by per-tool and per-stage helpers and throws one exception carrying all of them. The
 * physical object check hands off to the stage check and then the tool check.
 */
namespace BioAssemblyBot.Core.Physical
{
    using BioAssemblyBot.Core.Calibration.LightHead;
    using System;
    using System.Linq;

    public sealed partial class PhysicalProvider : IPhysicalProvider
    {
        private void SanityCheckLightControllerCalibrationValues()
        {
            // Any one of the four imaging tool types counts, and its presence later makes both the
            // power output channel and the arm assemblies mandatory.
            var hasImagingTool = _calibrationValues.PhysicalObjects.Tools.Any(tool => tool.ToolType == ToolType.Imaging)
                    || _calibrationValues.PhysicalObjects.Tools.Any(tool => tool.ToolType == ToolType.ImagingV2)
                    || _calibrationValues.PhysicalObjects.Tools.Any(tool => tool.ToolType == ToolType.ImagingV3)
                    || _calibrationValues.PhysicalObjects.Tools.Any(tool => tool.ToolType == ToolType.ImagingV4);

            if (hasImagingTool)
            {
                // Only the existence of a channel mapping for LightControllerPower is tested
                // through `HasValue`; the mapped value itself is not used here.
                if (!_calibrationValues.Channels.OutputDigital(Calibration.Gpio.OutputDigitalEnum.LightControllerPower, true).HasValue)
                {
                    var error = $"Imaging Tool exists with Index = {Calibration.Gpio.OutputDigitalEnum.LightControllerPower} but no OutputDigitalEnum is set up to control it";
                    Log.Error(error);
                    throw new Exception(error);
                }
            }

            // A null or empty assembly list is accepted only when no imaging tool is fitted;
            // returning here also skips the queries below, which enumerate that list.
            if (_calibrationValues.LightEmitterHardware.LightHeadArmAssemblies == null || !_calibrationValues.LightEmitterHardware.LightHeadArmAssemblies.Any())
            {
                if (!hasImagingTool)
                {
                    return;
                }

                var error = "No light HeadArmAssemblies provided in the calibration file.";
                Log.Error(error);
                throw new Exception(error);
            }

            // Groups by tool and mode pair and keeps pairs seen more than once. For example, three
            // assemblies all using ImagingV2 with the same mode give a single entry for that pair.
            var sameToolAndModeGroups = _calibrationValues.LightEmitterHardware.LightHeadArmAssemblies
                .GroupBy(assembly => Tuple.Create(assembly.ToolType, assembly.LightControllerOperationMode))
                .Where(grouping => grouping.Count() > 1)
                .Select(grouping => Tuple.Create(grouping.Key.Item1, grouping.Key.Item2))
                .ToList();
            // The key's third item is a lazy sequence of the Distances of calibrations whose
            // IrradianceFormulars is null or empty. Tuple equality compares that sequence by
            // reference, so each assembly forms its own group, and the list holds one tuple per
            // assembly, including assemblies with nothing flagged.
            var emptyIrradianceCalibrationFormularList = _calibrationValues.LightEmitterHardware.LightHeadArmAssemblies
                .GroupBy(assembly => Tuple.Create(
                    assembly.ToolType,
                    assembly.LightControllerOperationMode,
                    assembly.LightIrradianceCalibration
                        .Where(calibration => calibration.IrradianceFormulars == null || !calibration.IrradianceFormulars.Any())
                        .Select(calibration => new { calibration.Distance })))
                .Select(grouping => Tuple.Create(grouping.Key.Item1, grouping.Key.Item2, grouping.Key.Item3))
                .ToList();
            // Same shape one level deeper: every calibration is kept with its Distance, plus the
            // Wavelengths of those formulas whose IntensityFormulars is null or empty.
            // Calibrations with nothing flagged still appear, holding an empty inner sequence.
            var emptyIrradianceIntensityFormulars = _calibrationValues.LightEmitterHardware.LightHeadArmAssemblies
                .GroupBy(assembly => Tuple.Create(
                    assembly.ToolType,
                    assembly.LightControllerOperationMode,
                    assembly.LightIrradianceCalibration
                        .Select(calibration => new
                        {
                            calibration.Distance,
                            IrradianceFormulars = calibration.IrradianceFormulars
                                .Where(formular => formular.IntensityFormulars == null || !formular.IntensityFormulars.Any())
                                .Select(formular => new { formular.Wavelength }),
                        })))
                .Select(grouping => Tuple.Create(grouping.Key.Item1, grouping.Key.Item2, grouping.Key.Item3))
                .ToList();
            // One level deeper again: for every calibration and formula, it keeps the Intensity of
            // each intensity formula whose Coefficients is null or empty.
            var emptyIrradianceIntensityFormularCoefficientss = _calibrationValues.LightEmitterHardware.LightHeadArmAssemblies
                .GroupBy(assembly => Tuple.Create(
                    assembly.ToolType,
                    assembly.LightControllerOperationMode,
                    assembly.LightIrradianceCalibration
                        .Select(calibration => new
                        {
                            calibration.Distance,
                            IrradianceFormulars = calibration.IrradianceFormulars
                                .Select(formular => new
                                {
                                    formular.Wavelength,
                                    IntensityFormulars = formular.IntensityFormulars
                                        .Where(intensityFormular => intensityFormular.Coefficients == null || !intensityFormular.Coefficients.Any())
                                        .Select(intensityFormular => new { intensityFormular.Intensity }),
                                }),
                        })))
                .Select(grouping => Tuple.Create(grouping.Key.Item1, grouping.Key.Item2, grouping.Key.Item3))
                .ToList();

            // Lets all four checks log their findings before one throw, so a single run reports
            // every kind of problem.
            var hasError = false;
            if (sameToolAndModeGroups.Any())
            {
                hasError = true;

                var error = "Multiple Arm Assemblies with same Tool-Mode combination found!";
                Log.Error(error);

                foreach (var sameToolAndModeGroup in sameToolAndModeGroups)
                {
                    Log.Error($"Assemblies with ToolType = {sameToolAndModeGroup.Item1} and lightControllerOperationMode = {sameToolAndModeGroup.Item2}");
                }
            }

            // The deferred sequences are first evaluated here, and assemblies with no flagged
            // distance are filtered out.
            if (emptyIrradianceCalibrationFormularList.Any(entry => entry.Item3.Any()))
            {
                hasError = true;
                var error = "Empty irradiance calibration formular lists found!";
                Log.Error(error);
                foreach (var emptyIrradianceCalibrationFormular in emptyIrradianceCalibrationFormularList.Where(entry => entry.Item3.Any()))
                {
                    // Only the first flagged Distance of each assembly is named, so further
                    // flagged distances in the same assembly are not listed.
                    Log.Error(
                        $"Assemblies with ToolType = {emptyIrradianceCalibrationFormular.Item1} and lightControllerOperationMode = {emptyIrradianceCalibrationFormular.Item2} have a '{nameof(LightIrradianceCalibration)}' entry with Distance = {emptyIrradianceCalibrationFormular.Item3.First().Distance} present but missing ANY entries under '{nameof(LightIrradianceCalibration.IrradianceFormulars)}'. Fully complete that CalibrationList section.");
                }
            }

            if (emptyIrradianceIntensityFormulars.Any(entry => entry.Item3.Any(item => item.IrradianceFormulars.Any())))
            {
                hasError = true;
                var error = "Empty irradiance intensity calibration formular lists found!";
                Log.Error(error);
                foreach (var emptyIrradianceIntensityFormular in emptyIrradianceIntensityFormulars.Where(entry => entry.Item3.Any(item => item.IrradianceFormulars.Any())))
                {
                    // Picks the first calibration that has a flagged formula, then names that
                    // formula's first Wavelength, giving one message per assembly.
                    var incompleteCalibration = emptyIrradianceIntensityFormular.Item3.First(item => item.IrradianceFormulars.Any());
                    Log.Error(
                        $"Assemblies with ToolType = {emptyIrradianceIntensityFormular.Item1} and lightControllerOperationMode = {emptyIrradianceIntensityFormular.Item2} have a '{nameof(LightIrradianceCalibration)}' entry with Distance = {incompleteCalibration.Distance} present" +
                        $" and a '{nameof(LightIrradianceCalibration.IrradianceFormulars)}' entry with Wavelength = {incompleteCalibration.IrradianceFormulars.First().Wavelength} but missing ANY entries under 'IntensityFormulars'. Fully complete that CalibrationList section.");
                }
            }

            if (emptyIrradianceIntensityFormularCoefficientss.Any(entry => entry.Item3.Any(item => item.IrradianceFormulars.Any(f => f.IntensityFormulars.Any()))))
            {
                hasError = true;
                var error = "Empty irradiance intensity formular Coefficient calibration formular lists found!";
                Log.Error(error);
                foreach (var emptyIrradianceIntensityFormularCoefficients in emptyIrradianceIntensityFormularCoefficientss.Where(entry => entry.Item3.Any(item => item.IrradianceFormulars.Any(f => f.IntensityFormulars.Any()))))
                {
                    // Walks down to the first calibration, then the first formula, and then the
                    // first intensity entry that lacks coefficients, again giving one message per
                    // assembly.
                    var incompleteCalibration = emptyIrradianceIntensityFormularCoefficients.Item3.First(item => item.IrradianceFormulars.Any(f => f.IntensityFormulars.Any()));
                    var incompleteFormular = incompleteCalibration.IrradianceFormulars.First(f => f.IntensityFormulars.Any());
                    Log.Error(
                        $"Assemblies with ToolType = {emptyIrradianceIntensityFormularCoefficients.Item1} and lightControllerOperationMode = {emptyIrradianceIntensityFormularCoefficients.Item2} have a '{nameof(LightIrradianceCalibration)}' entry with Distance = {incompleteCalibration.Distance}" +
                        $", a '{nameof(LightIrradianceCalibration.IrradianceFormulars)}' entry with Wavelength = {incompleteFormular.Wavelength} and an 'IntensityFormulars' entry with Intensity = {incompleteFormular.IntensityFormulars.First().Intensity} present but missing 'Coefficients'. Fully complete that CalibrationList section.");
                }
            }

            if (hasError)
            {
                // The specifics are already logged above, so the exception only points to the log.
                throw new Exception("See log for details.");
            }
        }

        private string SanityCheckSingleTemperatureToolSetting(ToolType toolType)
        {
            // An empty return string means the check passed; the caller joins the results of
            // several calls.
            var errors = string.Empty;
            
            // `count` is a nullable int. If the settings list is null it stays null, both
            // comparisons below are false, and no error is reported.
            var count = _calibrationValues.TemperatureSettings.TemperatureToolTypeSettings
                ?.Where(setting => setting.ToolType == toolType)
                .Count();
            // For example, two Heating entries give "Heating has multiple (2) temperature
            // settings...".
            if (count > 1)
            {
                errors += $"{toolType} has multiple ({count}) temperature settings in the calibration file and there should be at most one!";
            }
            else if(count == 1)
            {
                // The single matching setting must hold exactly one PID mode. Zero or two modes
                // both produce an error, such as "Heating has 2 TemperaturePidMode settings...".
                var temperaturePidModesCount = _calibrationValues.TemperatureSettings.TemperatureToolTypeSettings
                    ?.FirstOrDefault(setting => setting.ToolType == toolType)
                    ?.TemperaturePidModes.Count;
                if (temperaturePidModesCount != 1)
                {
                    errors += $"{toolType} has {temperaturePidModesCount} TemperaturePidMode settings in the calibration file and there should be one!";
                }
            }

            return errors;
        }

        private string SanityCheckSingleTemperatureStageSetting(StageType stageType)
        {
            var errors = string.Empty;

            // A null list passes in the same way as for tools, and stages are only checked for
            // duplicates, with no PID mode count.
            var count = _calibrationValues.TemperatureSettings.TemperatureStageTypeSettings
                ?.Where(setting => setting.StageType == stageType)
                .Count();
            if (count > 1)
            {
                errors += $"{stageType} has multiple ({count}) temperature settings in the calibration file and there should be at most one!";
            }

            return errors;
        }

        /// <summary>
        /// Fails startup when a ring light tool is fitted without a ring light measuring position
        /// for its tool type; ring light calibration moves the tool to that position.
        /// </summary>
        private void SanityCheckRingLightCalibrationValues()
        {
            // `Distinct` makes sure that a ring light type fitted more than once is checked and
            // named only once.
            var ringLightToolTypes = _calibrationValues.PhysicalObjects.Tools
                .Select(tool => tool.ToolType)
                .Where(ToolTypeExtensions.IsRingLightTool)
                .Distinct()
                .ToList();

            // If RingLightMeasurement itself is null, the null-conditional yields null, so every
            // fitted ring light type counts as missing.
            var missing = ringLightToolTypes
                .Where(toolType => _calibrationValues.RingLightMeasurement?.RingLightPosition(toolType) == null)
                .ToList();

            if (missing.Any())
            {
                // The missing types are joined with commas, so one message covers all of them.
                var error = $"Ring light tool(s) {string.Join(", ", missing)} have no RingLightPosition in the RingLightMeasurement calibration.";
                Log.Error(error);
                throw new Exception(error);
            }
        }

        private void SanityCheckTemperatureSettingsCalibrationValues()
        {
            var errors = string.Empty;

            // Each helper's message is appended without a separator, so several failures run
            // together in one string.
            errors += SanityCheckSingleTemperatureToolSetting(ToolType.Heating);
            errors += SanityCheckSingleTemperatureToolSetting(ToolType.HeatingRingLight365);
            errors += SanityCheckSingleTemperatureToolSetting(ToolType.HeatingRingLight405);
            errors += SanityCheckSingleTemperatureToolSetting(ToolType.Cooling);
            errors += SanityCheckSingleTemperatureToolSetting(ToolType.CoolingV2);
            errors += SanityCheckSingleTemperatureToolSetting(ToolType.HeatingCooling);
            errors += SanityCheckSingleTemperatureToolSetting(ToolType.Voltron);
            errors += SanityCheckSingleTemperatureToolSetting(ToolType.HeatingV2);

            errors += SanityCheckSingleTemperatureStageSetting(StageType.HeatingCooling);
            errors += SanityCheckSingleTemperatureStageSetting(StageType.Modular);

            // Throws only after all eight tool types and both stage types have been checked, so
            // one exception carries every temperature problem.
            if (errors != string.Empty)
            {
                Log.Error(errors);
                throw new Exception(errors);
            }
        }

        private void SanityCheckPhysicalObjectsCalibrationValues()
        {
            // Runs the stage check before the tool check.
            SanityCheckStageCalibrationValues();
            SanityCheckToolCalibrationValues();
        }
    }
}

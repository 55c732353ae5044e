/*
 * Validates the loaded calibration values before the provider relies on them, logging an error and
 * throwing an exception when a required setting is missing or inconsistent.
 * SanityCheckRobotCalibrationValues first checks that no GPIO role is mapped twice, then checks
 * the channels implied by the configured tools, dispenser and HEPA filters, and finally the
 * flip-arm pose for certain model series. Each of its checks throws as soon as it fails, so later
 * checks are not reached. SanityCheckPrintJobCalibrationValues checks the stage engagement
 * bounding box, logging every problem it finds before throwing once. Both methods only read the
 * shared _calibrationValues field.
 */
using CALBETOR.Core.Geometry;
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.Calibration.Gpio;
using BioAssemblyBot.Core.Calibration.RobotCalibration;
using BioAssemblyBot.Core.Physical.Dispenser;
using log4net;
using System;
using System.Linq;

namespace BioAssemblyBot.Core.Physical
{
    public sealed partial class PhysicalProvider : IPhysicalProvider
    {
        private void SanityCheckRobotCalibrationValues()
        {
            // Shared by every check below; it holds a message only in the step that is about to
            // throw.
            var errorMessage = "";

            // Groups the input channels by the role they are assigned and keeps any role with more
            // than one channel; for example, two channels both mapped to DisplacementQ2 form a
            // group of count 2, so DisplacementQ2 is listed.
            var duplicateGpioInputs = _calibrationValues.Channels.InputDigitalChannels.GroupBy(x => x.InputDigitalEnum)
                .Where(x => x.Count() > 1).Select(x => x.Key).ToList();
            if (duplicateGpioInputs.Any())
            {
                errorMessage = "Cannot use the same GPIO Input for two purposes. Found Duplicates: " +
                               Environment.NewLine;
                // The throw sits inside the loop, so the exception message carries one entry, the
                // first duplicate in the list.
                foreach (var duplicateGpio in duplicateGpioInputs)
                {
                    errorMessage += $"Duplicate Input Gpio: {duplicateGpio}";
                    Log.Error(errorMessage);
                    throw new Exception(errorMessage);
                }
            }

            // Output roles get the same uniqueness rule, checked only after the input check has
            // passed.
            var duplicateGpioOutputs = _calibrationValues.Channels.OutputDigitalChannels
                .GroupBy(x => x.OutputDigitalEnum).Where(x => x.Count() > 1)
                .Select(x => x.Key).ToList();
            if (duplicateGpioOutputs.Any())
            {
                errorMessage = "Cannot use the same GPIO Output for two purposes. Found Duplicates: " +
                               Environment.NewLine;
                foreach (var duplicateGpio in duplicateGpioOutputs)
                {
                    errorMessage += $"Duplicate Output Gpio: {duplicateGpio}";
                    Log.Error(errorMessage);
                    throw new Exception(errorMessage);
                }
            }

            // OutputDigital returns a nullable channel, and HasValue is false when no channel is
            // assigned to the role; engage and disengage must both be mapped, so a missing one of
            // either fails.
            if (!_calibrationValues.Channels.OutputDigital(OutputDigitalEnum.EngageSchunk,
                    produceWarning: true).HasValue ||
                !_calibrationValues.Channels.OutputDigital(OutputDigitalEnum.DisengageSchunk,
                    produceWarning: true).HasValue)
            {
                errorMessage =
                    $"Robot Calibration Values must have {RobotOutputDigitalEnum.EngageSchunk} and {RobotOutputDigitalEnum.DisengageSchunk} defined for the same channel";
                Log.Error(errorMessage);
                throw new Exception(errorMessage);
            }

            // Applies only when at least one configured tool is a displacement sensor, which then
            // requires the DisplacementQ2 input.
            if (_calibrationValues.PhysicalObjects.Tools.Any(t => t.ToolType == ToolType.DisplacementSensor))
            {
                if (!_calibrationValues.Channels.InputDigital(InputDigitalEnum.DisplacementQ2,
                        produceWarning: true).HasValue)
                {
                    errorMessage =
                        $"Robot Calibration Values must define {InputDigitalEnum.DisplacementQ2} if {ToolType.DisplacementSensor} is present";
                    Log.Error(errorMessage);
                    throw new Exception(errorMessage);
                }
            }

            // A null Dispenser skips both dispenser checks; any configured dispenser requires the
            // primary output.
            if (_calibrationValues.Dispenser != null)
            {
                if (!_calibrationValues.Channels.OutputDigital(OutputDigitalEnum.DispenserPrimary,
                        produceWarning: true).HasValue)
                {
                    errorMessage =
                        $"Robot Calibration Values must define {RobotOutputDigitalEnum.DispenserPrimary} if Dispenser Contact Closure is set.";
                    Log.Error(errorMessage);
                    throw new Exception(errorMessage);
                }

                // The SINGLE_CHANNEL type additionally requires the secondary output to be mapped.
                if (_calibrationValues.Dispenser.Type == DispenserType.SINGLE_CHANNEL)
                {
                    if (!_calibrationValues.Channels.OutputDigital(OutputDigitalEnum.DispenserSecondary,
                        produceWarning: true).HasValue)
                    {
                        errorMessage =
                            $"Robot Calibration Values must define {RobotOutputDigitalEnum.DispenserSecondary} if Dispenser Contact Closure is set.";
                        Log.Error(errorMessage);
                        throw new Exception(errorMessage);
                    }
                }
            }

            // If any tool of these eight types is present, the heating/cooling output must be
            // mapped; each Any call rescans the tool list for one type.
            if (_calibrationValues.PhysicalObjects.Tools.Any(t => t.ToolType == ToolType.DualBore) ||
                _calibrationValues.PhysicalObjects.Tools.Any(t => t.ToolType == ToolType.NozzleCalibration) ||
                _calibrationValues.PhysicalObjects.Tools.Any(t => t.ToolType == ToolType.NozzleDepthProfiler) || 
                _calibrationValues.PhysicalObjects.Tools.Any(t => t.ToolType == ToolType.PipetteGripper) ||
                _calibrationValues.PhysicalObjects.Tools.Any(t => t.ToolType == ToolType.Sirfa) ||
                _calibrationValues.PhysicalObjects.Tools.Any(t => t.ToolType == ToolType.TrueAlign) ||
                _calibrationValues.PhysicalObjects.Tools.Any(t => t.ToolType == ToolType.TrueAlignV2) ||
                _calibrationValues.PhysicalObjects.Tools.Any(t => t.ToolType == ToolType.TrueAlignNozzleHolder))
            {
                if (!_calibrationValues.Channels.OutputDigital(OutputDigitalEnum.RobotToolHeatingCoolingSignal,
                        produceWarning: true).HasValue)
                {
                    errorMessage = $"Must define {OutputDigitalEnum.RobotToolHeatingCoolingSignal} " +
                                   $"for Camera Nozzle Heating Cooling Signal " +
                                   $"(Tools: {ToolType.DualBore}, {ToolType.NozzleCalibration}, " +
                                   $"{ToolType.NozzleDepthProfiler}, {ToolType.PipetteGripper}, {ToolType.Sirfa}, " +
                                   $"{ToolType.TrueAlign}, {ToolType.TrueAlignNozzleHolder})";
                    Log.Error(errorMessage);
                    throw new Exception(errorMessage);
                }
            }

            // A narrower set of four tool types requires the light controller power output.
            if (_calibrationValues.PhysicalObjects.Tools.Any(t => t.ToolType == ToolType.DualBore) ||
                _calibrationValues.PhysicalObjects.Tools.Any(t => t.ToolType == ToolType.TrueAlignNozzleHolder) ||
                _calibrationValues.PhysicalObjects.Tools.Any(t => t.ToolType == ToolType.NozzleCalibration) ||
                _calibrationValues.PhysicalObjects.Tools.Any(t => t.ToolType == ToolType.NozzleDepthProfiler))
            {
                if (!_calibrationValues.Channels.OutputDigital(OutputDigitalEnum.LightControllerPower, produceWarning: true).HasValue)
                {
                    errorMessage = $"Must define {OutputDigitalEnum.LightControllerPower} for Nozzle calibration" +
                                   "(Tools: DualBore , TrueAlignerNozzleHolder, NozzleCalibration)";
                    Log.Error(errorMessage);
                    throw new Exception(errorMessage);
                }
            }

            // A null HepaFilters collection skips this check entirely.
            if (_calibrationValues.PhysicalObjects.HepaFilters != null)
            {
                // A single filter with Gpio control is enough to require the HEPAPower output;
                // filters with other control types need no channel.
                if (_calibrationValues.PhysicalObjects.HepaFilters.Any(x => x.ControlType == HepaFilterControlType.Gpio))
                {
                    if (!_calibrationValues.Channels.OutputDigital(
                        OutputDigitalEnum.HEPAPower, produceWarning: true).HasValue)
                    {
                        errorMessage = "Configurations Error: " +
                                      $"Must define {OutputDigitalEnum.HEPAPower} for Control Type: Gpio" +
                                      $" for HEPA Filter that controls power.";
                        Log.Error(errorMessage);
                        throw new Exception(errorMessage);
                    }
                }
            }

            // Only these two model series need a flip-arm pose; other series skip the check.
            if (this.ModelSeries == ModelSeries.Series200ClickWell || this.ModelSeries == ModelSeries.SeriesQuaviDexLinkLayoutB)
            {
                // An empty robot list skips the check, and only the first robot is inspected.
                if (_calibrationValues.PhysicalObjects.Robots.Any())
                {
                    var robot = _calibrationValues.PhysicalObjects.Robots.First();
                    // The null-conditional chain catches a missing Flip, Arm or Position; once
                    // Position is non-null, Flip and Arm are known non-null, so reading
                    // robot.Flip.Arm.Position in the later conditions cannot dereference null.
                    if (robot.Flip?.Arm?.Position == null || robot.Flip.Arm.Position.XYZ == null ||
                        robot.Flip.Arm.Position.UVW == null)
                    {
                        errorMessage = $"Robot Calibration Must define Robot.Flip.Arm.Position.XYZ and Robot.Flip.Arm.Position.UVW for Model series: {ModelSeries}" +
                                       " Please See DefaultCalibrationSeries200.json or DefaultCalibrationSeries200W.json as reference";
                        Log.Error(errorMessage);
                        throw new Exception(errorMessage);
                    }
                }
            }
        }

        /// <summary>
        /// Ensures that a usable stage engagement box exists whenever printing outside the stage is
        /// disallowed. Unlike the robot checks, every failed condition is logged before one
        /// exception is raised.
        /// </summary>
        private void SanityCheckPrintJobCalibrationValues()
        {
            // When printing outside the stage is allowed, no bounding box is needed and the method
            // returns without checking anything.
            if (!_calibrationValues.PrintJob.PrintingAllowedOutsideStage)
            {
                // Collects failures so that the X, Y and Z checks all run and log before the
                // single throw.
                var foundError = false;
                if (!_calibrationValues.RestrictionBoundaries.StageEngagementAreaBoundary.CalibrationBoundingBox
                        .IsDefined)
                {
                    Log.Error(
                        $"StageEngagementAreaBoundary.CalibrationBoundingBox must be defined if PrintJob.PrintingAllowed is false");
                    foundError = true;
                }

                // The comparison is strict, so equal bounds fail: MinPoint.X 10 and MaxPoint.X 10
                // gives 10 >= 10, which logs an error.
                if (_calibrationValues.RestrictionBoundaries.StageEngagementAreaBoundary.CalibrationBoundingBox.MinPoint.X >=
                    _calibrationValues.RestrictionBoundaries.StageEngagementAreaBoundary.CalibrationBoundingBox.MaxPoint.X)
                {
                    Log.Error(
                        $"StageEngagementAreaBoundary.CalibrationBoundingBox X min must be less than max if PrintJob.PrintingAllowed is false");
                    foundError = true;
                }
                // The same strict rule applies on Y, independent of the X result.
                if (_calibrationValues.RestrictionBoundaries.StageEngagementAreaBoundary.CalibrationBoundingBox.MinPoint.Y >=
                    _calibrationValues.RestrictionBoundaries.StageEngagementAreaBoundary.CalibrationBoundingBox.MaxPoint.Y)
                {
                    Log.Error(
                        $"StageEngagementAreaBoundary.CalibrationBoundingBox Y min must be less than max if PrintJob.PrintingAllowed is false");
                    foundError = true;
                }
                // The same strict rule applies on Z.
                if (_calibrationValues.RestrictionBoundaries.StageEngagementAreaBoundary.CalibrationBoundingBox.MinPoint.Z >=
                    _calibrationValues.RestrictionBoundaries.StageEngagementAreaBoundary.CalibrationBoundingBox.MaxPoint.Z)
                {
                    Log.Error(
                        $"StageEngagementAreaBoundary.CalibrationBoundingBox Z min must be less than max if PrintJob.PrintingAllowed is false");
                    foundError = true;
                }

                // Any logged failure, whether an undefined box or an inverted or zero-width axis,
                // leads to one summary exception.
                if (foundError)
                {
                    var errorMessage = "Printing Allowed Outside Stage is False and CalibrationBoundingBox is Undefined or not properly defined." +
                                " A CalibrationBoundingBox must defined with Max/Min points defined adjacent " +
                                " with positive X and Y and negative Z" ;
                    Log.Error(errorMessage);
                    throw new Exception(errorMessage);
                }
            }
        }
    }
}

/*
 * Checks the GPIO channel assignments in _calibrationValues against the machine's configured
 * features and stops at the first inconsistency it finds. The single private method runs its
 * checks in a fixed order: repeated channel entries whose lookup fails, the emergency stop input,
 * the lights pair, stage temperature control, heating and cooling bay inputs and outputs, robot
 * tool power, modular stage power, HEPA power, and a power requirement tied to the model series.
 * Each failing check builds its text from Resources, writes it with Log.Error and throws a plain
 * Exception, so only the first problem is reported and the later checks do not run. It reads
 * provider state such as HasLights, PrimaryStage, the tool and bay collections and ModelSeries.
 * Apart from the call to GetUniversalBayOutputDigitalChannels, it assigns only locals.
 */
using System;
using System.ComponentModel;
using System.IO.Ports;
using System.Linq;
using System.ServiceModel;
using Calbetor.Hardware;
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.Calibration.Gpio;
using BioAssemblyBot.Core.Calibration.PhysicalObject;
using BioAssemblyBot.Core.Temperature;
using Newtonsoft.Json;
using BioAssemblyBot.Core.Properties;

namespace BioAssemblyBot.Core.Physical
{
    public sealed partial class PhysicalProvider : IPhysicalProvider
    {

        #region PRIVATE METHODS

        /// <summary>
        /// Perform high level sanity checks on the IO calibration values.
        /// Does this configurated machine not include emergency push button input?
        /// Etc.
        /// </summary>
        private void SanityCheckIoCalibrationValues()
        {
            // Holds the result of the most recent single-channel lookup. Each check reassigns it
            // before reading it, so a value left by one check never decides another. A null result
            // is what every check below treats as a missing channel.
            int? ch;
            // Every failing branch assigns message with = rather than appending to earlier text,
            // so nothing from a previous check can leak into a later error. Only the duplicate
            // lists and the stage signal message grow it with +=.
            string message = string.Empty;

            // Every later check dereferences Channels, so this return keeps them from throwing
            // NullReferenceException. It also means that a configuration without channels passes
            // with no checks at all, including the emergency stop requirement.
            if (_calibrationValues.Channels == null)
            {
                // Returning here also skips the tool, stage, HEPA and model-series checks, even
                // though some of them read PhysicalObjects rather than Channels.
                return;
            }

            // Only enum values that occur more than once in InputDigitalChannels reach the lookup,
            // so an enum listed once is never reported here, whether or not it resolves. For
            // example, entries for Lights on 5 and Lights on 6 form a group of two, so Lights is
            // kept, and it is listed if InputDigital(Lights, false) returns no value. ToList
            // evaluates the query once, so the Any test and the loop below share one result
            // instead of re-running the grouping.
            var missingInputs = _calibrationValues.Channels.InputDigitalChannels
                .GroupBy(t => t.InputDigitalEnum)
                .Where(g => g.Count() > 1)
                .Select(t => t.Key)
                .Where(t => !_calibrationValues.Channels.InputDigital(t, false).HasValue)
                .ToList();
            
            // An empty list passes straight on to the emergency stop check. A non-empty one ends
            // the method with every offending enum in one message, rather than one exception per
            // enum.
            if (missingInputs.Any())
            {
                // The header and a newline come first. Each enum is then appended through the
                // InputError format as argument {0}, so any separator between entries has to come
                // from that resource string.
                message = Resources.MissingInputsFound + Environment.NewLine;
                // The entries follow GroupBy's group order, which is the order in which each enum
                // first appears in InputDigitalChannels.
                foreach (InputDigitalEnum missingInput in missingInputs)
                {
                    // Format is given only the enum, so the message names which input is affected
                    // but not which channel numbers were listed for it.
                    message += string.Format(Resources.InputError, missingInput);
                }
                // The text is logged before the throw, so it reaches the log whatever the caller
                // does with the exception.
                Log.Error(message);
                // This is a plain System.Exception carrying the same text, so callers can tell the
                // checks apart only by the message, not by the exception type.
                throw new Exception(message);
            }

            // This check runs on every configuration that has channels. Unlike the duplicate scan
            // above, this lookup runs whether EmergencyPushButton is listed once, several times or
            // not at all.
            ch = _calibrationValues.Channels.InputDigital(InputDigitalEnum.EmergencyPushButton, false);

            // No feature flag or model series waives this requirement. A lookup without a value
            // always ends the method here.
            if (!ch.HasValue)
            {
                // The series named here comes from _calibrationValues.Default.ModelSeries and
                // fills argument {0} of EnsureEStopInputPresent. The final check in this method
                // compares the provider's own ModelSeries property instead.
                message = Resources.MissingEStopInput + string.Format(Resources.EnsureEStopInputPresent, _calibrationValues.Default.ModelSeries);
                // Like the other checks, this one logs the full text once and then throws the
                // identical string.
                Log.Error(message);
                // Because this throws before the analog and output scans, an emergency stop
                // problem hides any duplicate-entry problems that come later.
                throw new Exception(message);
            }

            // This is the same duplicate-then-lookup filter as for digital inputs, applied to
            // InputAnalogChannels and keyed by InputAnalogEnum. Analog enums that appear only once
            // are not examined here. They are covered, if at all, by the feature-specific checks
            // further down.
            var missingInputsAnalog = _calibrationValues.Channels.InputAnalogChannels
                .GroupBy(t => t.InputAnalogEnum)
                .Where(g => g.Count() > 1)
                .Select(t => t.Key)
                .Where(t => !_calibrationValues.Channels.InputAnalog(t, false).HasValue)
                .ToList();

            // This runs after the emergency stop check, so a configuration that lacks the
            // emergency stop input reports that first, even if it also has failing analog
            // duplicates.
            if (missingInputsAnalog.Any())
            {
                // The message is built like the digital input message but with its own header
                // resource.
                message = Resources.MissingAnalogInputs + Environment.NewLine;
                // The entries follow the order in which each analog enum first appears in
                // InputAnalogChannels.
                foreach (InputAnalogEnum missingInput in missingInputsAnalog)
                {
                    // AnalogInputError receives only the enum, so each entry names the input, not
                    // its channel numbers.
                    message += string.Format(Resources.AnalogInputError, missingInput);
                }
                // The accumulated list is logged as one entry rather than one entry per enum.
                Log.Error(message);
                // Throwing here means the output duplicate scan below is never reached for this
                // configuration.
                throw new Exception(message);
            }

            // This third duplicate scan covers OutputDigitalChannels. After it, every check
            // concerns one specific feature rather than the channel lists as a whole.
            var missingOutputs = _calibrationValues.Channels.OutputDigitalChannels
                .GroupBy(t => t.OutputDigitalEnum)
                .Where(g => g.Count() > 1)
                .Select(t => t.Key)
                .Where(t => !_calibrationValues.Channels.OutputDigital(t, false).HasValue)
                .ToList();

            // As with the inputs, only enums with at least two entries whose lookup yields no
            // value can cause this failure.
            if (missingOutputs.Any())
            {
                // This header is followed by one OutputError entry for each enum.
                message = Resources.MissingOutputsFound + Environment.NewLine;

                // The loop uses var rather than an explicit enum type, but the elements are still
                // OutputDigitalEnum keys from the grouping.
                foreach (var missingOutput in missingOutputs)
                {
                    // OutputError is given only the enum here. Further down, the same resource is
                    // formatted with three arguments.
                    message += string.Format(Resources.OutputError, missingOutput);
                }
                // The text is logged in full before the exception carries it away.
                Log.Error(message);
                // This is the last of the whole-list checks. Everything after it depends on
                // configured features.
                throw new Exception(message);
            }

            // check for the lights output and input
            ch = _calibrationValues.Channels.OutputDigital(OutputDigitalEnum.Lights, false);
            // The block runs only when HasLights disagrees with whether the Lights output
            // resolved. If HasLights is true and there is no output, the Lights input is looked up
            // first and then the output check fails. If HasLights is false but the output is
            // present, only a missing Lights input can throw, because the later output lookup
            // repeats the one just made. When the two agree, for example no lights and no output,
            // the block is skipped.
            if (HasLights != ch.HasValue)
            {
                // This lookup passes true as its second argument while the Lights output lookups
                // pass false. What that flag changes is decided inside InputDigital, not here.
                ch = _calibrationValues.Channels.InputDigital(InputDigitalEnum.Lights, true);
                // The input is tested before the output, so when both are absent the message names
                // the input.
                if (!ch.HasValue)
                {
                    // This is a fixed resource string with no channel details added.
                    message = Resources.MissingLightsInput;
                    // Logged once, then thrown with the same text.
                    Log.Error(message);
                    // Throwing here skips the repeated output lookup below.
                    throw new Exception(message);
                }


                // This is the same call with the same arguments as the lookup before the enclosing
                // if, and it reassigns ch with its result.
                ch = _calibrationValues.Channels.OutputDigital(OutputDigitalEnum.Lights, false);
                // This is reached only after the Lights input has resolved, so a failure here
                // means the output alone is missing.
                if (!ch.HasValue)
                {
                    // Like the input message, this is a fixed resource string with no channel
                    // details.
                    message = Resources.MissingLightsOutput;
                    // Logged once before the throw.
                    Log.Error(message);
                    // This ends the method before the stage temperature checks.
                    throw new Exception(message);
                }
            }

            // check for the stage temp control parameters
            if (PrimaryStage?.StageType == StageType.HeatingCooling || PrimaryStage?.StageType == StageType.Modular)
            {
                // A null PrimaryStage makes both ?. comparisons false, so the stage checks are
                // skipped when there is no primary stage. Only the HeatingCooling and Modular
                // stage types reach this lookup.
                ch = _calibrationValues.Channels.InputAnalog(InputAnalogEnum.StageTemperatureValue, false);

                // Without the temperature input, neither signal set below is examined.
                if (!ch.HasValue)
                {
                    // The lookup inside the message repeats the one that just returned no value,
                    // so string.Format renders that argument as an empty string. The enum name is
                    // passed as text.
                    message = Resources.MissingTemperatureValue +
                              string.Format(Resources.MissingAnalogChannel,
                                  InputAnalogEnum.StageTemperatureValue.ToString(),
                                  _calibrationValues.Channels.InputAnalog(InputAnalogEnum.StageTemperatureValue, false)) +
                              Resources.ForMoreInformation;
                    // The logged text already ends with the ForMoreInformation resource.
                    Log.Error(message);
                    // Throwing here skips the signal-set checks for the stage.
                    throw new Exception(message);
                }

                // For the combined signal set to count, all three outputs, StageCoolingMode,
                // StageHeatingCoolingSignal and StageHeatingMode, must resolve with true. Two out
                // of three counts as absent.
                var stageSignalsPresent = _calibrationValues.Channels.OutputDigital(OutputDigitalEnum.StageCoolingMode, true).HasValue &&
                                          _calibrationValues.Channels.OutputDigital(OutputDigitalEnum.StageHeatingCoolingSignal, true).HasValue &&
                                          _calibrationValues.Channels.OutputDigital(OutputDigitalEnum.StageHeatingMode, true).HasValue;

                // For the separate signal set to count, StageHeatingSignal and StageCoolingSignal
                // must both resolve with true.
                var separateStageSignalsPresent = _calibrationValues.Channels.OutputDigital(OutputDigitalEnum.StageHeatingSignal, true).HasValue &&
                                                  _calibrationValues.Channels.OutputDigital(OutputDigitalEnum.StageCoolingSignal, true).HasValue;

                // Exactly one complete set is accepted. If all five outputs resolve, both flags
                // are true and this check throws. If only the cooling mode and heating mode
                // outputs resolve, with neither the combined signal nor the separate pair, both
                // flags are false and the next check throws.
                if (stageSignalsPresent && separateStageSignalsPresent)
                {
                    // This is a fixed message with no channel listing.
                    message = Resources.MultipleStageSignalsFound;
                    // Logged once before the throw.
                    Log.Error(message);
                    // This stops the method before the universal bay checks.
                    throw new Exception(message);
                }

                // A half-complete set of either kind lands here, because each flag needs all of
                // its members.
                if (!stageSignalsPresent && !separateStageSignalsPresent)
                {
                    // The message is logged three times as it grows: first the bare header, then
                    // with the combined-set channels, then with the separate-set channels as well.
                    message = Resources.MissingStageSignalsFound;
                    // This first log entry holds only the header.
                    Log.Error(message);
                    // These detail lookups pass false, whereas the presence tests above passed
                    // true, so the values listed come from the other form of the lookup. The third
                    // entry uses MissingAnalogChannel with two arguments, where the first two
                    // entries use StageChannelCode with three.
                    message += Environment.NewLine + string.Format(Resources.StageChannelCode, OutputDigitalEnum.StageCoolingMode, _calibrationValues.Channels.OutputDigital(OutputDigitalEnum.StageCoolingMode, false), Environment.NewLine) +
                               string.Format(Resources.StageChannelCode, OutputDigitalEnum.StageHeatingCoolingSignal, _calibrationValues.Channels.OutputDigital(OutputDigitalEnum.StageHeatingCoolingSignal, false), Environment.NewLine) +
                               string.Format(Resources.MissingAnalogChannel, OutputDigitalEnum.StageHeatingMode, _calibrationValues.Channels.OutputDigital(OutputDigitalEnum.StageHeatingMode, false)) +
                               Resources.ForMoreInformation;
                    // This second log entry repeats the header, followed by the combined-set
                    // details.
                    Log.Error(message);

                    // This appends the separate-set details and a second ForMoreInformation, so
                    // the final text contains that resource twice.
                    message += Environment.NewLine + string.Format(Resources.StageChannelCode, OutputDigitalEnum.StageCoolingSignal, _calibrationValues.Channels.OutputDigital(OutputDigitalEnum.StageCoolingSignal, false), Environment.NewLine) +
                               string.Format(Resources.StageChannelCode, OutputDigitalEnum.StageHeatingSignal, _calibrationValues.Channels.OutputDigital(OutputDigitalEnum.StageHeatingSignal, false), Environment.NewLine) +
                               Resources.ForMoreInformation;

                    // This final entry holds the full text that the exception also carries.
                    Log.Error(message);
                    // This is the last stage check. Passing it means exactly one complete signal
                    // set is configured.
                    throw new Exception(message);
                }
            }

            // The two universal bay flags start false and the last flag starts true until a branch
            // below recomputes them. While gotToolBayIdentificationAndTemperature stays false, the
            // heating and cooling input errors further down depend on the dedicated bay inputs
            // alone. While hasUniversalBayToolHeatingCoolingSignals stays false, the heating and
            // cooling output errors depend on the dedicated bay outputs alone.
            var gotToolBayIdentificationAndTemperature = false;
            // This holds the bool returned by GetUniversalBayOutputDigitalChannels when that call
            // is made. The heating and cooling output checks accept it in place of their dedicated
            // bay and robot tool outputs.
            var hasUniversalBayToolHeatingCoolingSignals = false;
            // This flag is read only after the heating or cooling block assigns it. The cooling
            // block overwrites the heating result instead of combining with it, so each block's
            // input check depends only on its own bay inputs plus the robot tool inputs.
            var hasHeatingCoolingSignals = true;

            //
            // Check for Universal Bay Input & Output Calibration Values
            if (UniversalStorageBays.Any())
            {
                // Check for any has tools that need Heating or Cooling
                if (HeatingTools.Any() ||
                    HeatingV2Tools.Any() ||
                    CoolingTools.Any() ||
                    CoolingV2Tools.Any())
                {
                    // This is recomputed only when universal bays exist and at least one heating
                    // or cooling tool is configured. Otherwise it keeps its default of false. The
                    // result is an alternative to the dedicated heating and cooling bay inputs
                    // checked further down, so those checks fail only when both routes are
                    // missing.
                    gotToolBayIdentificationAndTemperature = (_calibrationValues.Channels.InputAnalog(Calibration.Gpio.InputAnalogEnum.UniversalBayToolIdentification1, false) != null)
                        && (_calibrationValues.Channels.InputAnalog(Calibration.Gpio.InputAnalogEnum.UniversalBayToolTemperatureValue1, false) != null)
                        ||
                        (_calibrationValues.Channels.InputAnalog(Calibration.Gpio.InputAnalogEnum.UniversalBayToolIdentification2, false) != null)
                        && (_calibrationValues.Channels.InputAnalog(Calibration.Gpio.InputAnalogEnum.UniversalBayToolTemperatureValue2, false) != null)
                        ||
                        (_calibrationValues.Channels.InputAnalog(Calibration.Gpio.InputAnalogEnum.UniversalBayToolIdentification3, false) != null)
                        && (_calibrationValues.Channels.InputAnalog(Calibration.Gpio.InputAnalogEnum.UniversalBayToolTemperatureValue3, false) != null)
                        ||
                        (_calibrationValues.Channels.InputAnalog(Calibration.Gpio.InputAnalogEnum.UniversalBayToolIdentification4, false) != null)
                        && (_calibrationValues.Channels.InputAnalog(Calibration.Gpio.InputAnalogEnum.UniversalBayToolTemperatureValue4, false) != null)
                        ||
                        (_calibrationValues.Channels.InputAnalog(Calibration.Gpio.InputAnalogEnum.UniversalBayToolIdentification5, false) != null)
                        && (_calibrationValues.Channels.InputAnalog(Calibration.Gpio.InputAnalogEnum.UniversalBayToolTemperatureValue5, false) != null)
                        ||
                        (_calibrationValues.Channels.InputAnalog(Calibration.Gpio.InputAnalogEnum.UniversalBayToolIdentification6, false) != null)
                        && (_calibrationValues.Channels.InputAnalog(Calibration.Gpio.InputAnalogEnum.UniversalBayToolTemperatureValue6, false) != null)
                        ||
                        (_calibrationValues.Channels.InputAnalog(Calibration.Gpio.InputAnalogEnum.UniversalBayToolIdentification7, false) != null)
                        && (_calibrationValues.Channels.InputAnalog(Calibration.Gpio.InputAnalogEnum.UniversalBayToolTemperatureValue7, false) != null)
                        ||
                        (_calibrationValues.Channels.InputAnalog(Calibration.Gpio.InputAnalogEnum.UniversalBayToolIdentification8, false) != null)
                        && (_calibrationValues.Channels.InputAnalog(Calibration.Gpio.InputAnalogEnum.UniversalBayToolTemperatureValue8, false) != null)
                        ||
                        (_calibrationValues.Channels.InputAnalog(Calibration.Gpio.InputAnalogEnum.UniversalBayToolIdentification9, false) != null)
                        && (_calibrationValues.Channels.InputAnalog(Calibration.Gpio.InputAnalogEnum.UniversalBayToolTemperatureValue9, false) != null)
                        ||
                        (_calibrationValues.Channels.InputAnalog(Calibration.Gpio.InputAnalogEnum.UniversalBayToolIdentification10, false) != null)
                        && (_calibrationValues.Channels.InputAnalog(Calibration.Gpio.InputAnalogEnum.UniversalBayToolTemperatureValue10, false) != null)
                        ||
                        (_calibrationValues.Channels.InputAnalog(Calibration.Gpio.InputAnalogEnum.UniversalBayToolIdentification11, false) != null)
                        && (_calibrationValues.Channels.InputAnalog(Calibration.Gpio.InputAnalogEnum.UniversalBayToolTemperatureValue11, false) != null)
                        ||
                        (_calibrationValues.Channels.InputAnalog(Calibration.Gpio.InputAnalogEnum.UniversalBayToolIdentification12, false) != null)
                        && (_calibrationValues.Channels.InputAnalog(Calibration.Gpio.InputAnalogEnum.UniversalBayToolTemperatureValue12, false) != null)
                        ||
                        (_calibrationValues.Channels.InputAnalog(Calibration.Gpio.InputAnalogEnum.UniversalBayToolIdentification13, false) != null)
                        && (_calibrationValues.Channels.InputAnalog(Calibration.Gpio.InputAnalogEnum.UniversalBayToolTemperatureValue13, false) != null)
                        ||
                        (_calibrationValues.Channels.InputAnalog(Calibration.Gpio.InputAnalogEnum.UniversalBayToolIdentification14, false) != null)
                        && (_calibrationValues.Channels.InputAnalog(Calibration.Gpio.InputAnalogEnum.UniversalBayToolTemperatureValue14, false) != null)
                        ||
                        (_calibrationValues.Channels.InputAnalog(Calibration.Gpio.InputAnalogEnum.UniversalBayToolIdentification15, false) != null)
                        && (_calibrationValues.Channels.InputAnalog(Calibration.Gpio.InputAnalogEnum.UniversalBayToolTemperatureValue15, false) != null)
                        ||
                        (_calibrationValues.Channels.InputAnalog(Calibration.Gpio.InputAnalogEnum.UniversalBayToolIdentification16, false) != null)
                        && (_calibrationValues.Channels.InputAnalog(Calibration.Gpio.InputAnalogEnum.UniversalBayToolTemperatureValue16, false) != null)
                        ||
                        (_calibrationValues.Channels.InputAnalog(Calibration.Gpio.InputAnalogEnum.UniversalBayToolIdentification17, false) != null)
                        && (_calibrationValues.Channels.InputAnalog(Calibration.Gpio.InputAnalogEnum.UniversalBayToolTemperatureValue17, false) != null)
                        ||
                        (_calibrationValues.Channels.InputAnalog(Calibration.Gpio.InputAnalogEnum.UniversalBayToolIdentification18, false) != null)
                        && (_calibrationValues.Channels.InputAnalog(Calibration.Gpio.InputAnalogEnum.UniversalBayToolTemperatureValue18, false) != null)

                        ||
                        (_calibrationValues.Channels.InputAnalog(Calibration.Gpio.InputAnalogEnum.UniversalBayToolIdentification19, false) != null)
                        && (_calibrationValues.Channels.InputAnalog(Calibration.Gpio.InputAnalogEnum.UniversalBayToolTemperatureValue19, false) != null)
                        ||
                        (_calibrationValues.Channels.InputAnalog(Calibration.Gpio.InputAnalogEnum.UniversalBayToolIdentification20, false) != null)
                        && (_calibrationValues.Channels.InputAnalog(Calibration.Gpio.InputAnalogEnum.UniversalBayToolTemperatureValue20, false) != null)
                        ||
                        (_calibrationValues.Channels.InputAnalog(Calibration.Gpio.InputAnalogEnum.UniversalBayToolIdentification21, false) != null)
                        && (_calibrationValues.Channels.InputAnalog(Calibration.Gpio.InputAnalogEnum.UniversalBayToolTemperatureValue21, false) != null)
                        ||
                        (_calibrationValues.Channels.InputAnalog(Calibration.Gpio.InputAnalogEnum.UniversalBayToolIdentification22, false) != null)
                        && (_calibrationValues.Channels.InputAnalog(Calibration.Gpio.InputAnalogEnum.UniversalBayToolTemperatureValue22, false) != null)
                        ||
                        (_calibrationValues.Channels.InputAnalog(Calibration.Gpio.InputAnalogEnum.UniversalBayToolIdentification23, false) != null)
                        && (_calibrationValues.Channels.InputAnalog(Calibration.Gpio.InputAnalogEnum.UniversalBayToolTemperatureValue23, false) != null)
                        ||
                        (_calibrationValues.Channels.InputAnalog(Calibration.Gpio.InputAnalogEnum.UniversalBayToolIdentification24, false) != null)
                        && (_calibrationValues.Channels.InputAnalog(Calibration.Gpio.InputAnalogEnum.UniversalBayToolTemperatureValue24, false) != null)
                        &&
                        (_calibrationValues.Channels.InputAnalog(Calibration.Gpio.InputAnalogEnum.RobotToolIdentification, true) != null)
                        && (_calibrationValues.Channels.InputAnalog(Calibration.Gpio.InputAnalogEnum.RobotToolTemperatureValue, true) != null)
                        ;
                    // GetUniversalBayOutputDigitalChannels is called only on this path, so its
                    // result counts only when universal bays exist together with heating or
                    // cooling tools. In the expression above, && binds tighter than ||. It is
                    // therefore true when some bay index from 1 to 23 has both its identification
                    // and temperature inputs resolved. The index 24 term also requires the robot
                    // tool identification and temperature inputs, which are looked up with true.
                    hasUniversalBayToolHeatingCoolingSignals = GetUniversalBayOutputDigitalChannels();
                }
            }

            //
            // Check if any non Universal Bay has tools that need Heating
            //
            if (HeatingTools.Any() || HeatingV2Tools.Any())
            {
                // The dedicated heating route needs four inputs: the heating bay identification
                // and temperature, plus the robot tool identification and temperature, all looked
                // up with false. It is computed whenever heating tools exist, even when universal
                // bays are present.
                hasHeatingCoolingSignals =
                   (_calibrationValues.Channels.InputAnalog(Calibration.Gpio.InputAnalogEnum.HeatingBayToolIdentification, false) != null)
                        && (_calibrationValues.Channels.InputAnalog(Calibration.Gpio.InputAnalogEnum.HeatingBayToolTemperatureValue, false) != null)
                        &&
                        (_calibrationValues.Channels.InputAnalog(Calibration.Gpio.InputAnalogEnum.RobotToolIdentification, false) != null)
                        && (_calibrationValues.Channels.InputAnalog(Calibration.Gpio.InputAnalogEnum.RobotToolTemperatureValue, false) != null);

                // This fails only when both routes are missing. With no universal bays,
                // gotToolBayIdentificationAndTemperature stays false, so lacking any one of the
                // four dedicated inputs throws. With universal bays, heating tools, and bay 1's
                // identification and temperature inputs resolved, all four dedicated inputs may be
                // absent.
                if (!hasHeatingCoolingSignals && !gotToolBayIdentificationAndTemperature)
                {
                    // The message lists every channel the check could have accepted, each with its
                    // lookup result, which formats as empty when absent. Environment.NewLine is
                    // passed as a third argument for the format to use. The final universal entry
                    // uses MissingLastAnalogChannel instead.
                    string msgHeating = Resources.MissingToolHeatingBayInput + Environment.NewLine +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.HeatingBayToolIdentification, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.HeatingBayToolIdentification, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.HeatingBayToolTemperatureValue, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.HeatingBayToolTemperatureValue, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.RobotToolIdentification, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.RobotToolIdentification, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.RobotToolTemperatureValue, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.RobotToolTemperatureValue, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.UniversalBayToolIdentification1, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.UniversalBayToolIdentification1, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.UniversalBayToolTemperatureValue1, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.UniversalBayToolTemperatureValue1, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.UniversalBayToolIdentification2, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.UniversalBayToolIdentification2, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.UniversalBayToolTemperatureValue2, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.UniversalBayToolTemperatureValue2, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.UniversalBayToolIdentification3, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.UniversalBayToolIdentification3, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.UniversalBayToolTemperatureValue3, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.UniversalBayToolTemperatureValue3, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.UniversalBayToolIdentification4, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.UniversalBayToolIdentification4, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.UniversalBayToolTemperatureValue4, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.UniversalBayToolTemperatureValue4, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.UniversalBayToolIdentification5, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.UniversalBayToolIdentification5, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.UniversalBayToolTemperatureValue5, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.UniversalBayToolTemperatureValue5, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.UniversalBayToolIdentification6, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.UniversalBayToolIdentification6, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.UniversalBayToolTemperatureValue6, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.UniversalBayToolTemperatureValue6, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.UniversalBayToolIdentification7, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.UniversalBayToolIdentification7, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.UniversalBayToolTemperatureValue7, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.UniversalBayToolTemperatureValue7, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.UniversalBayToolIdentification8, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.UniversalBayToolIdentification8, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.UniversalBayToolTemperatureValue8, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.UniversalBayToolTemperatureValue8, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.UniversalBayToolIdentification9, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.UniversalBayToolIdentification9, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.UniversalBayToolTemperatureValue9, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.UniversalBayToolTemperatureValue9, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.UniversalBayToolIdentification10, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.UniversalBayToolIdentification10, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.UniversalBayToolTemperatureValue10, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.UniversalBayToolTemperatureValue10, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.UniversalBayToolIdentification11, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.UniversalBayToolIdentification11, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.UniversalBayToolTemperatureValue11, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.UniversalBayToolTemperatureValue11, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.UniversalBayToolIdentification12, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.UniversalBayToolIdentification12, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.UniversalBayToolTemperatureValue12, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.UniversalBayToolTemperatureValue12, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.UniversalBayToolIdentification13, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.UniversalBayToolIdentification13, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.UniversalBayToolTemperatureValue13, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.UniversalBayToolTemperatureValue13, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.UniversalBayToolIdentification14, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.UniversalBayToolIdentification14, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.UniversalBayToolTemperatureValue14, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.UniversalBayToolTemperatureValue14, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.UniversalBayToolIdentification15, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.UniversalBayToolIdentification15, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.UniversalBayToolTemperatureValue15, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.UniversalBayToolTemperatureValue15, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.UniversalBayToolIdentification16, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.UniversalBayToolIdentification16, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.UniversalBayToolTemperatureValue16, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.UniversalBayToolTemperatureValue16, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.UniversalBayToolIdentification17, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.UniversalBayToolIdentification17, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.UniversalBayToolTemperatureValue17, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.UniversalBayToolTemperatureValue17, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.UniversalBayToolIdentification18, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.UniversalBayToolIdentification18, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.UniversalBayToolTemperatureValue18, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.UniversalBayToolTemperatureValue18, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.UniversalBayToolIdentification19, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.UniversalBayToolIdentification19, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.UniversalBayToolTemperatureValue19, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.UniversalBayToolTemperatureValue19, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.UniversalBayToolIdentification20, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.UniversalBayToolIdentification20, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.UniversalBayToolTemperatureValue20, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.UniversalBayToolTemperatureValue20, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.UniversalBayToolIdentification21, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.UniversalBayToolIdentification21, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.UniversalBayToolTemperatureValue21, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.UniversalBayToolTemperatureValue21, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.UniversalBayToolIdentification22, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.UniversalBayToolIdentification22, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.UniversalBayToolTemperatureValue22, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.UniversalBayToolTemperatureValue22, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.UniversalBayToolIdentification23, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.UniversalBayToolIdentification23, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.UniversalBayToolTemperatureValue23, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.UniversalBayToolTemperatureValue23, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.UniversalBayToolIdentification24, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.UniversalBayToolIdentification24, false), Environment.NewLine) +
                           string.Format(Resources.MissingLastAnalogChannel, InputAnalogEnum.UniversalBayToolTemperatureValue24, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.UniversalBayToolTemperatureValue24, false), Environment.NewLine) +
                           Resources.ForMoreInformation;
                    // The whole list goes into a single log entry.
                    Log.Error(msgHeating);
                    // Throwing here skips the heating output check and everything after it.
                    throw new Exception(msgHeating);
                }

                // The dedicated heating outputs are HeatingBaySignal and
                // RobotToolHeatingCoolingSignal, and both must resolve.
                var chHeating = (_calibrationValues.Channels.OutputDigital(Calibration.Gpio.OutputDigitalEnum.HeatingBaySignal, false).HasValue &&
                                 _calibrationValues.Channels.OutputDigital(Calibration.Gpio.OutputDigitalEnum.RobotToolHeatingCoolingSignal, false).HasValue);

                // Inputs and outputs are judged separately. A machine can satisfy the inputs
                // through universal bays and the outputs through dedicated channels, or the
                // reverse. Without universal bays, hasUniversalBayToolHeatingCoolingSignals stays
                // false, so both dedicated outputs are required.
                if (!chHeating && !hasUniversalBayToolHeatingCoolingSignals)
                {
                    // Only the universal heating signals 1 to 24 are listed here, alongside the
                    // two dedicated outputs. The cooling signals appear only in the cooling
                    // message.
                    var messageHeating = Resources.MissingToolHeatingBayOutput + Environment.NewLine +
                       string.Format(Resources.OutputError, Calibration.Gpio.OutputDigitalEnum.HeatingBaySignal, _calibrationValues.Channels.OutputDigital(Calibration.Gpio.OutputDigitalEnum.HeatingBaySignal, false), Environment.NewLine) +
                       string.Format(Resources.OutputError, Calibration.Gpio.OutputDigitalEnum.RobotToolHeatingCoolingSignal, _calibrationValues.Channels.OutputDigital(Calibration.Gpio.OutputDigitalEnum.RobotToolHeatingCoolingSignal, false), Environment.NewLine) +
                       string.Format(Resources.OutputError, Calibration.Gpio.OutputDigitalEnum.UniversalBayHeatingSignal1, _calibrationValues.Channels.OutputDigital(Calibration.Gpio.OutputDigitalEnum.UniversalBayHeatingSignal1, false), Environment.NewLine) +
                       string.Format(Resources.OutputError, Calibration.Gpio.OutputDigitalEnum.UniversalBayHeatingSignal2, _calibrationValues.Channels.OutputDigital(Calibration.Gpio.OutputDigitalEnum.UniversalBayHeatingSignal2, false), Environment.NewLine) +
                       string.Format(Resources.OutputError, Calibration.Gpio.OutputDigitalEnum.UniversalBayHeatingSignal3, _calibrationValues.Channels.OutputDigital(Calibration.Gpio.OutputDigitalEnum.UniversalBayHeatingSignal3, false), Environment.NewLine) +
                       string.Format(Resources.OutputError, Calibration.Gpio.OutputDigitalEnum.UniversalBayHeatingSignal4, _calibrationValues.Channels.OutputDigital(Calibration.Gpio.OutputDigitalEnum.UniversalBayHeatingSignal4, false), Environment.NewLine) +
                       string.Format(Resources.OutputError, Calibration.Gpio.OutputDigitalEnum.UniversalBayHeatingSignal5, _calibrationValues.Channels.OutputDigital(Calibration.Gpio.OutputDigitalEnum.UniversalBayHeatingSignal5, false), Environment.NewLine) +
                       string.Format(Resources.OutputError, Calibration.Gpio.OutputDigitalEnum.UniversalBayHeatingSignal6, _calibrationValues.Channels.OutputDigital(Calibration.Gpio.OutputDigitalEnum.UniversalBayHeatingSignal6, false), Environment.NewLine) +
                       string.Format(Resources.OutputError, Calibration.Gpio.OutputDigitalEnum.UniversalBayHeatingSignal7, _calibrationValues.Channels.OutputDigital(Calibration.Gpio.OutputDigitalEnum.UniversalBayHeatingSignal7, false), Environment.NewLine) +
                       string.Format(Resources.OutputError, Calibration.Gpio.OutputDigitalEnum.UniversalBayHeatingSignal8, _calibrationValues.Channels.OutputDigital(Calibration.Gpio.OutputDigitalEnum.UniversalBayHeatingSignal8, false), Environment.NewLine) +
                       string.Format(Resources.OutputError, Calibration.Gpio.OutputDigitalEnum.UniversalBayHeatingSignal9, _calibrationValues.Channels.OutputDigital(Calibration.Gpio.OutputDigitalEnum.UniversalBayHeatingSignal9, false), Environment.NewLine) +
                       string.Format(Resources.OutputError, Calibration.Gpio.OutputDigitalEnum.UniversalBayHeatingSignal10, _calibrationValues.Channels.OutputDigital(Calibration.Gpio.OutputDigitalEnum.UniversalBayHeatingSignal10, false), Environment.NewLine) +
                       string.Format(Resources.OutputError, Calibration.Gpio.OutputDigitalEnum.UniversalBayHeatingSignal11, _calibrationValues.Channels.OutputDigital(Calibration.Gpio.OutputDigitalEnum.UniversalBayHeatingSignal11, false), Environment.NewLine) +
                       string.Format(Resources.OutputError, Calibration.Gpio.OutputDigitalEnum.UniversalBayHeatingSignal12, _calibrationValues.Channels.OutputDigital(Calibration.Gpio.OutputDigitalEnum.UniversalBayHeatingSignal12, false), Environment.NewLine) +
                       string.Format(Resources.OutputError, Calibration.Gpio.OutputDigitalEnum.UniversalBayHeatingSignal13, _calibrationValues.Channels.OutputDigital(Calibration.Gpio.OutputDigitalEnum.UniversalBayHeatingSignal13, false), Environment.NewLine) +
                       string.Format(Resources.OutputError, Calibration.Gpio.OutputDigitalEnum.UniversalBayHeatingSignal14, _calibrationValues.Channels.OutputDigital(Calibration.Gpio.OutputDigitalEnum.UniversalBayHeatingSignal14, false), Environment.NewLine) +
                       string.Format(Resources.OutputError, Calibration.Gpio.OutputDigitalEnum.UniversalBayHeatingSignal15, _calibrationValues.Channels.OutputDigital(Calibration.Gpio.OutputDigitalEnum.UniversalBayHeatingSignal15, false), Environment.NewLine) +
                       string.Format(Resources.OutputError, Calibration.Gpio.OutputDigitalEnum.UniversalBayHeatingSignal16, _calibrationValues.Channels.OutputDigital(Calibration.Gpio.OutputDigitalEnum.UniversalBayHeatingSignal16, false), Environment.NewLine) +
                       string.Format(Resources.OutputError, Calibration.Gpio.OutputDigitalEnum.UniversalBayHeatingSignal17, _calibrationValues.Channels.OutputDigital(Calibration.Gpio.OutputDigitalEnum.UniversalBayHeatingSignal17, false), Environment.NewLine) +
                       string.Format(Resources.OutputError, Calibration.Gpio.OutputDigitalEnum.UniversalBayHeatingSignal18, _calibrationValues.Channels.OutputDigital(Calibration.Gpio.OutputDigitalEnum.UniversalBayHeatingSignal18, false), Environment.NewLine) +
                       string.Format(Resources.OutputError, Calibration.Gpio.OutputDigitalEnum.UniversalBayHeatingSignal19, _calibrationValues.Channels.OutputDigital(Calibration.Gpio.OutputDigitalEnum.UniversalBayHeatingSignal19, false), Environment.NewLine) +
                       string.Format(Resources.OutputError, Calibration.Gpio.OutputDigitalEnum.UniversalBayHeatingSignal20, _calibrationValues.Channels.OutputDigital(Calibration.Gpio.OutputDigitalEnum.UniversalBayHeatingSignal20, false), Environment.NewLine) +
                       string.Format(Resources.OutputError, Calibration.Gpio.OutputDigitalEnum.UniversalBayHeatingSignal21, _calibrationValues.Channels.OutputDigital(Calibration.Gpio.OutputDigitalEnum.UniversalBayHeatingSignal21, false), Environment.NewLine) +
                       string.Format(Resources.OutputError, Calibration.Gpio.OutputDigitalEnum.UniversalBayHeatingSignal22, _calibrationValues.Channels.OutputDigital(Calibration.Gpio.OutputDigitalEnum.UniversalBayHeatingSignal22, false), Environment.NewLine) +
                       string.Format(Resources.OutputError, Calibration.Gpio.OutputDigitalEnum.UniversalBayHeatingSignal23, _calibrationValues.Channels.OutputDigital(Calibration.Gpio.OutputDigitalEnum.UniversalBayHeatingSignal23, false), Environment.NewLine) +
                       string.Format(Resources.OutputError, Calibration.Gpio.OutputDigitalEnum.UniversalBayHeatingSignal24, _calibrationValues.Channels.OutputDigital(Calibration.Gpio.OutputDigitalEnum.UniversalBayHeatingSignal24, false), Environment.NewLine) +
                       Resources.ForMoreInformation;

                    // Logged once with the full channel list.
                    Log.Error(messageHeating);
                    // A heating failure here prevents the cooling checks from running, even if
                    // cooling tools are also configured.
                    throw new Exception(messageHeating);
                }
            }

            //
            // check if any non Universal Bay has tools that need Cooling
            //
            if (CoolingTools.Any() || CoolingV2Tools.Any())
            {
                // This is reassigned from scratch for the cooling route, and the value set by the
                // heating block is discarded. RobotToolIdentification and
                // RobotToolTemperatureValue are required by both routes.
                hasHeatingCoolingSignals =
                   (_calibrationValues.Channels.InputAnalog(Calibration.Gpio.InputAnalogEnum.CoolingBayToolIdentification, false) != null)
                        && (_calibrationValues.Channels.InputAnalog(Calibration.Gpio.InputAnalogEnum.CoolingBayToolTemperatureValue, false) != null)
                        &&
                        (_calibrationValues.Channels.InputAnalog(Calibration.Gpio.InputAnalogEnum.RobotToolIdentification, false) != null)
                        && (_calibrationValues.Channels.InputAnalog(Calibration.Gpio.InputAnalogEnum.RobotToolTemperatureValue, false) != null);

                // The same two-route rule applies as for heating.
                // gotToolBayIdentificationAndTemperature is a single result shared by both, and it
                // does not distinguish heating tools from cooling tools.
                if (!hasHeatingCoolingSignals && !gotToolBayIdentificationAndTemperature)
                {
                    // This has the same layout as the heating input message, but it is headed by
                    // MissingToolCoolingBayInput and lists the cooling bay pair instead of the
                    // heating bay pair.
                    string msgCooling = Resources.MissingToolCoolingBayInput + Environment.NewLine +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.CoolingBayToolIdentification, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.CoolingBayToolIdentification, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.CoolingBayToolTemperatureValue, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.CoolingBayToolTemperatureValue, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.RobotToolIdentification, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.RobotToolIdentification, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.RobotToolTemperatureValue, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.RobotToolTemperatureValue, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.UniversalBayToolIdentification1, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.UniversalBayToolIdentification1, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.UniversalBayToolTemperatureValue1, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.UniversalBayToolTemperatureValue1, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.UniversalBayToolIdentification2, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.UniversalBayToolIdentification2, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.UniversalBayToolTemperatureValue2, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.UniversalBayToolTemperatureValue2, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.UniversalBayToolIdentification3, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.UniversalBayToolIdentification3, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.UniversalBayToolTemperatureValue3, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.UniversalBayToolTemperatureValue3, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.UniversalBayToolIdentification4, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.UniversalBayToolIdentification4, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.UniversalBayToolTemperatureValue4, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.UniversalBayToolTemperatureValue4, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.UniversalBayToolIdentification5, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.UniversalBayToolIdentification5, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.UniversalBayToolTemperatureValue5, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.UniversalBayToolTemperatureValue5, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.UniversalBayToolIdentification6, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.UniversalBayToolIdentification6, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.UniversalBayToolTemperatureValue6, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.UniversalBayToolTemperatureValue6, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.UniversalBayToolIdentification7, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.UniversalBayToolIdentification7, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.UniversalBayToolTemperatureValue7, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.UniversalBayToolTemperatureValue7, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.UniversalBayToolIdentification8, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.UniversalBayToolIdentification8, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.UniversalBayToolTemperatureValue8, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.UniversalBayToolTemperatureValue8, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.UniversalBayToolIdentification9, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.UniversalBayToolIdentification9, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.UniversalBayToolTemperatureValue9, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.UniversalBayToolTemperatureValue9, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.UniversalBayToolIdentification10, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.UniversalBayToolIdentification10, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.UniversalBayToolTemperatureValue10, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.UniversalBayToolTemperatureValue10, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.UniversalBayToolIdentification11, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.UniversalBayToolIdentification11, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.UniversalBayToolTemperatureValue11, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.UniversalBayToolTemperatureValue11, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.UniversalBayToolIdentification12, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.UniversalBayToolIdentification12, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.UniversalBayToolTemperatureValue12, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.UniversalBayToolTemperatureValue12, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.UniversalBayToolIdentification13, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.UniversalBayToolIdentification13, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.UniversalBayToolTemperatureValue13, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.UniversalBayToolTemperatureValue13, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.UniversalBayToolIdentification14, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.UniversalBayToolIdentification14, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.UniversalBayToolTemperatureValue14, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.UniversalBayToolTemperatureValue14, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.UniversalBayToolIdentification15, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.UniversalBayToolIdentification15, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.UniversalBayToolTemperatureValue15, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.UniversalBayToolTemperatureValue15, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.UniversalBayToolIdentification16, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.UniversalBayToolIdentification16, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.UniversalBayToolTemperatureValue16, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.UniversalBayToolTemperatureValue16, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.UniversalBayToolIdentification17, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.UniversalBayToolIdentification17, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.UniversalBayToolTemperatureValue17, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.UniversalBayToolTemperatureValue17, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.UniversalBayToolIdentification18, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.UniversalBayToolIdentification18, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.UniversalBayToolTemperatureValue18, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.UniversalBayToolTemperatureValue18, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.UniversalBayToolIdentification19, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.UniversalBayToolIdentification19, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.UniversalBayToolTemperatureValue19, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.UniversalBayToolTemperatureValue19, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.UniversalBayToolIdentification20, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.UniversalBayToolIdentification20, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.UniversalBayToolTemperatureValue20, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.UniversalBayToolTemperatureValue20, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.UniversalBayToolIdentification21, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.UniversalBayToolIdentification21, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.UniversalBayToolTemperatureValue21, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.UniversalBayToolTemperatureValue21, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.UniversalBayToolIdentification22, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.UniversalBayToolIdentification22, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.UniversalBayToolTemperatureValue22, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.UniversalBayToolTemperatureValue22, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.UniversalBayToolIdentification23, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.UniversalBayToolIdentification23, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.UniversalBayToolTemperatureValue23, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.UniversalBayToolTemperatureValue23, false), Environment.NewLine) +
                           string.Format(Resources.MissingAnalogChannel, InputAnalogEnum.UniversalBayToolIdentification24, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.UniversalBayToolIdentification24, false), Environment.NewLine) +
                           string.Format(Resources.MissingLastAnalogChannel, InputAnalogEnum.UniversalBayToolTemperatureValue24, _calibrationValues.Channels.InputAnalog(InputAnalogEnum.UniversalBayToolTemperatureValue24, false), Environment.NewLine) +
                           Resources.ForMoreInformation;
                    // Logged as one entry, like the heating input list.
                    Log.Error(msgCooling);
                    // Throwing here skips the cooling output check.
                    throw new Exception(msgCooling);
                }

                // RobotToolHeatingCoolingSignal is needed by both the heating and cooling output
                // routes, so a machine with both kinds of tools uses the same channel for both.
                var chCooling = (_calibrationValues.Channels.OutputDigital(Calibration.Gpio.OutputDigitalEnum.CoolingBaySignal, false).HasValue &&
                                 _calibrationValues.Channels.OutputDigital(Calibration.Gpio.OutputDigitalEnum.RobotToolHeatingCoolingSignal, false).HasValue);

                // The single universal output flag satisfies this check just as it satisfies the
                // heating one.
                if (!chCooling && !hasUniversalBayToolHeatingCoolingSignals)
                {
                    // The listed entries are CoolingBaySignal, RobotToolHeatingCoolingSignal and
                    // UniversalBayCoolingSignal 1 to 24.
                    var messageCooling = Resources.MissingToolCoolingBayOutput + Environment.NewLine +
                       string.Format(Resources.OutputError, Calibration.Gpio.OutputDigitalEnum.CoolingBaySignal, _calibrationValues.Channels.OutputDigital(Calibration.Gpio.OutputDigitalEnum.CoolingBaySignal, false), Environment.NewLine) +
                       string.Format(Resources.OutputError, Calibration.Gpio.OutputDigitalEnum.RobotToolHeatingCoolingSignal, _calibrationValues.Channels.OutputDigital(Calibration.Gpio.OutputDigitalEnum.RobotToolHeatingCoolingSignal, false), Environment.NewLine) +
                       string.Format(Resources.OutputError, Calibration.Gpio.OutputDigitalEnum.UniversalBayCoolingSignal1, _calibrationValues.Channels.OutputDigital(Calibration.Gpio.OutputDigitalEnum.UniversalBayCoolingSignal1, false), Environment.NewLine) +
                       string.Format(Resources.OutputError, Calibration.Gpio.OutputDigitalEnum.UniversalBayCoolingSignal2, _calibrationValues.Channels.OutputDigital(Calibration.Gpio.OutputDigitalEnum.UniversalBayCoolingSignal2, false), Environment.NewLine) +
                       string.Format(Resources.OutputError, Calibration.Gpio.OutputDigitalEnum.UniversalBayCoolingSignal3, _calibrationValues.Channels.OutputDigital(Calibration.Gpio.OutputDigitalEnum.UniversalBayCoolingSignal3, false), Environment.NewLine) +
                       string.Format(Resources.OutputError, Calibration.Gpio.OutputDigitalEnum.UniversalBayCoolingSignal4, _calibrationValues.Channels.OutputDigital(Calibration.Gpio.OutputDigitalEnum.UniversalBayCoolingSignal4, false), Environment.NewLine) +
                       string.Format(Resources.OutputError, Calibration.Gpio.OutputDigitalEnum.UniversalBayCoolingSignal5, _calibrationValues.Channels.OutputDigital(Calibration.Gpio.OutputDigitalEnum.UniversalBayCoolingSignal5, false), Environment.NewLine) +
                       string.Format(Resources.OutputError, Calibration.Gpio.OutputDigitalEnum.UniversalBayCoolingSignal6, _calibrationValues.Channels.OutputDigital(Calibration.Gpio.OutputDigitalEnum.UniversalBayCoolingSignal6, false), Environment.NewLine) +
                       string.Format(Resources.OutputError, Calibration.Gpio.OutputDigitalEnum.UniversalBayCoolingSignal7, _calibrationValues.Channels.OutputDigital(Calibration.Gpio.OutputDigitalEnum.UniversalBayCoolingSignal7, false), Environment.NewLine) +
                       string.Format(Resources.OutputError, Calibration.Gpio.OutputDigitalEnum.UniversalBayCoolingSignal8, _calibrationValues.Channels.OutputDigital(Calibration.Gpio.OutputDigitalEnum.UniversalBayCoolingSignal8, false), Environment.NewLine) +
                       string.Format(Resources.OutputError, Calibration.Gpio.OutputDigitalEnum.UniversalBayCoolingSignal9, _calibrationValues.Channels.OutputDigital(Calibration.Gpio.OutputDigitalEnum.UniversalBayCoolingSignal9, false), Environment.NewLine) +
                       string.Format(Resources.OutputError, Calibration.Gpio.OutputDigitalEnum.UniversalBayCoolingSignal10, _calibrationValues.Channels.OutputDigital(Calibration.Gpio.OutputDigitalEnum.UniversalBayCoolingSignal10, false), Environment.NewLine) +
                       string.Format(Resources.OutputError, Calibration.Gpio.OutputDigitalEnum.UniversalBayCoolingSignal11, _calibrationValues.Channels.OutputDigital(Calibration.Gpio.OutputDigitalEnum.UniversalBayCoolingSignal11, false), Environment.NewLine) +
                       string.Format(Resources.OutputError, Calibration.Gpio.OutputDigitalEnum.UniversalBayCoolingSignal12, _calibrationValues.Channels.OutputDigital(Calibration.Gpio.OutputDigitalEnum.UniversalBayCoolingSignal12, false), Environment.NewLine) +
                       string.Format(Resources.OutputError, Calibration.Gpio.OutputDigitalEnum.UniversalBayCoolingSignal13, _calibrationValues.Channels.OutputDigital(Calibration.Gpio.OutputDigitalEnum.UniversalBayCoolingSignal13, false), Environment.NewLine) +
                       string.Format(Resources.OutputError, Calibration.Gpio.OutputDigitalEnum.UniversalBayCoolingSignal14, _calibrationValues.Channels.OutputDigital(Calibration.Gpio.OutputDigitalEnum.UniversalBayCoolingSignal14, false), Environment.NewLine) +
                       string.Format(Resources.OutputError, Calibration.Gpio.OutputDigitalEnum.UniversalBayCoolingSignal15, _calibrationValues.Channels.OutputDigital(Calibration.Gpio.OutputDigitalEnum.UniversalBayCoolingSignal15, false), Environment.NewLine) +
                       string.Format(Resources.OutputError, Calibration.Gpio.OutputDigitalEnum.UniversalBayCoolingSignal16, _calibrationValues.Channels.OutputDigital(Calibration.Gpio.OutputDigitalEnum.UniversalBayCoolingSignal16, false), Environment.NewLine) +
                       string.Format(Resources.OutputError, Calibration.Gpio.OutputDigitalEnum.UniversalBayCoolingSignal17, _calibrationValues.Channels.OutputDigital(Calibration.Gpio.OutputDigitalEnum.UniversalBayCoolingSignal17, false), Environment.NewLine) +
                       string.Format(Resources.OutputError, Calibration.Gpio.OutputDigitalEnum.UniversalBayCoolingSignal18, _calibrationValues.Channels.OutputDigital(Calibration.Gpio.OutputDigitalEnum.UniversalBayCoolingSignal18, false), Environment.NewLine) +
                       string.Format(Resources.OutputError, Calibration.Gpio.OutputDigitalEnum.UniversalBayCoolingSignal19, _calibrationValues.Channels.OutputDigital(Calibration.Gpio.OutputDigitalEnum.UniversalBayCoolingSignal19, false), Environment.NewLine) +
                       string.Format(Resources.OutputError, Calibration.Gpio.OutputDigitalEnum.UniversalBayCoolingSignal20, _calibrationValues.Channels.OutputDigital(Calibration.Gpio.OutputDigitalEnum.UniversalBayCoolingSignal20, false), Environment.NewLine) +
                       string.Format(Resources.OutputError, Calibration.Gpio.OutputDigitalEnum.UniversalBayCoolingSignal21, _calibrationValues.Channels.OutputDigital(Calibration.Gpio.OutputDigitalEnum.UniversalBayCoolingSignal21, false), Environment.NewLine) +
                       string.Format(Resources.OutputError, Calibration.Gpio.OutputDigitalEnum.UniversalBayCoolingSignal22, _calibrationValues.Channels.OutputDigital(Calibration.Gpio.OutputDigitalEnum.UniversalBayCoolingSignal22, false), Environment.NewLine) +
                       string.Format(Resources.OutputError, Calibration.Gpio.OutputDigitalEnum.UniversalBayCoolingSignal23, _calibrationValues.Channels.OutputDigital(Calibration.Gpio.OutputDigitalEnum.UniversalBayCoolingSignal23, false), Environment.NewLine) +
                       string.Format(Resources.OutputError, Calibration.Gpio.OutputDigitalEnum.UniversalBayCoolingSignal24, _calibrationValues.Channels.OutputDigital(Calibration.Gpio.OutputDigitalEnum.UniversalBayCoolingSignal24, false), Environment.NewLine) +
                       Resources.ForMoreInformation;

                    // The message goes to the log before the throw.
                    Log.Error(messageCooling);
                    // This is the last of the bay checks. Passing it means every configured
                    // heating or cooling tool kind has inputs and outputs through one route or the
                    // other.
                    throw new Exception(messageCooling);
                }
            }

            // Tools with IsBayTool false need the robot tool power output. If every tool is a bay
            // tool, or the list has no tools, this check is skipped.
            if (_calibrationValues.PhysicalObjects.Tools.Any(x => !x.IsBayTool))
            {
                // This lookup uses false. The model-series check at the end looks up the same
                // output with true, so one configuration can go through both lookups.
                ch = _calibrationValues.Channels.OutputDigital(OutputDigitalEnum.RobotToolPowerSignal, false);

                // Only this one output is required here, and no alternative route is accepted.
                if (!ch.HasValue)
                {
                    // The MissingAnalogChannel format is used here for a digital output. Its
                    // channel argument repeats the failed lookup and so formats as empty.
                    message = Resources.MissingRobotToolOutput + Environment.NewLine +
                              string.Format(Resources.MissingAnalogChannel, OutputDigitalEnum.RobotToolPowerSignal,
                                  _calibrationValues.Channels.OutputDigital(OutputDigitalEnum.RobotToolPowerSignal, false)) +
                              Resources.ForMoreInformation;

                    // The text is logged before the throw.
                    Log.Error(message);
                    // Throwing here skips the modular stage, HEPA and model-series checks.
                    throw new Exception(message);
                }

            }

            // Only enabled entries count, so a StagesV2 list whose entries are all disabled skips
            // this check.
            var hasModularStageV2 = _calibrationValues.PhysicalObjects.StagesV2.Any(t => t.Enabled);
            // This is independent of the PrimaryStage check above, which looks at the stage type
            // rather than StagesV2.
            if (hasModularStageV2)
            {
                // The lookup uses false, and its result decides whether the GPIO services are
                // consulted.
                ch = _calibrationValues.Channels.OutputDigital(OutputDigitalEnum.ModularStagePowerSignal, false);
                // A resolved power output ends this check with no further condition.
                if (!ch.HasValue)
                {
                    // A missing power output counts as an error only when at least one GPIO
                    // service is enabled.
                    var gpioServiceEnabled =
                        _calibrationValues.Gpio.GpioServices.Any(
                            t => t.Enabled);
                    // With no enabled GPIO service, the missing output is accepted and the method
                    // continues to the HEPA check.
                    if (gpioServiceEnabled)
                    {
                        // The enum is passed as {0} of ModularStagePowerSignalRequired, after the
                        // NotFound header.
                        message = Resources.ModularStagePowerSignalNotFound +
                               string.Format(Resources.ModularStagePowerSignalRequired, OutputDigitalEnum.ModularStagePowerSignal);

                        // Logged once before the throw.
                        Log.Error(message);
                        // This is the only failure in the method that depends on the GPIO service
                        // settings.
                        throw new Exception(message);
                    }
                }
            }

            // HEPA filter check
            if (_calibrationValues.PhysicalObjects.HepaFilters != null && _calibrationValues.PhysicalObjects.HepaFilters.Length > 1 && // two or more
                _calibrationValues.PhysicalObjects.HepaFilters[0].Enabled) // 1st one is enabled
            {
                // This is reached only for an array of at least two filters whose element 0 is
                // enabled. The Enabled flags of elements 1 onward are not read, and a one-element
                // array skips the check even when that filter is enabled. The null test comes
                // first, and && short-circuits, so Length is never read on null.
                ch = _calibrationValues.Channels.OutputDigital(OutputDigitalEnum.HEPAPower, true);
                // Only the HEPA power output is required, with no alternative.
                if (!ch.HasValue)
                {
                    // The channel argument repeats the failed lookup and formats as empty, so the
                    // message identifies the output by its enum name.
                    message = Resources.MissingHEPAFilterOutput +
                              string.Format(Resources.MissingAnalogChannel, OutputDigitalEnum.HEPAPower,
                                  _calibrationValues.Channels.OutputDigital(OutputDigitalEnum.HEPAPower, true)) +
                              Resources.ForMoreInformation;
                    // The message is logged before being thrown.
                    Log.Error(message);
                    // Throwing here skips the final model-series check.
                    throw new Exception(message);
                }
            }

            // QuaviDex Link series require the robot tool power output
            if (ModelSeries == ModelSeries.SeriesQuaviDexLinkLayoutA || ModelSeries == ModelSeries.SeriesQuaviDexLinkLayoutB)
            {
                // For these two model series, this output is required whatever the tool list
                // contains. It is looked up with true, whereas the earlier check for tools with
                // IsBayTool false uses false.
                ch = _calibrationValues.Channels.OutputDigital(OutputDigitalEnum.RobotToolPowerSignal, true);
                // No alternative output is accepted for these series.
                if (!ch.HasValue)
                {
                    // ModelSeries fills {0} of MissingToolPowerSignal, so the message names the
                    // series that needs the output.
                    message = string.Format(Resources.MissingToolPowerSignal, ModelSeries) +
                              string.Format(Resources.MissingAnalogChannel, OutputDigitalEnum.RobotToolPowerSignal, _calibrationValues.Channels.OutputDigital(OutputDigitalEnum.RobotToolPowerSignal, true)) +
                              Resources.ForMoreInformation;
                    // The message is written to the log before being thrown.
                    Log.Error(message);
                    // This is the last check. If it passes, the method returns normally and the
                    // configuration is accepted.
                    throw new Exception(message);
                }
            }
        }

        #endregion
    }
}

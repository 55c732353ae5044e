/*
 * Controls temperature hardware for the instrument's tools, storage bays and stage.
 * SetToolTemperature starts the holder of a given bay, or the robot's holder when no bay is given.
 * IsToolTemperatureModePossible first calls IsToolTemperatureModeAllowed, which checks whether any
 * tool of a matching kind exists, and then checks the type of the tool currently in the bay.
 * StopAllTemperatureControllers stops every holder and stage that is not in Off mode and then
 * calls TurnOffAllTemperatureOutputChannels. That method drives the digital outputs low, choosing
 * groups by the bay types in calibration and by model series. The shared state is
 * _calibrationValues, _io, the tool collections and Robot.
 */
using BioAssemblyBot.Core.Calibration.Gpio;
using BioAssemblyBot.Core.Gpio;
using BioAssemblyBot.Core.Temperature;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BioAssemblyBot.Core.Physical
{
    /// <summary>
    /// Represents physically available items
    /// </summary>
    public sealed partial class PhysicalProvider : IPhysicalProvider
    {
        /// <summary>
        /// Writes false to the outputs directly and does not look at any controller's mode. Every
        /// write goes through _io?., so when there is no IO object the method only logs.
        /// Bay-specific groups are written only when calibration lists at least one bay of that
        /// type. With an empty Bays list, all four bay groups are skipped, but the tool, stage and
        /// media container outputs are still cleared.
        /// </summary>
        public void TurnOffAllTemperatureOutputChannels()
        {
            // This entry log pairs with the "done." line at the end. If a SetDigitalOutput call
            // throws, the rest of the writes and the closing log are skipped, and outputs earlier
            // in the sequence stay cleared.
            Log.Info("TurnOffAllTemperatureOutputChannels");

            // Clears the cooling bay signal and its fan only if some calibrated bay has Type
            // Cooling.
            if (_calibrationValues.StorageBays.Bays.Any(x => x.Type == StorageBayType.Cooling))
            {
                _io?.SetDigitalOutput(OutputDigitalEnum.CoolingBaySignal, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.CoolingBayFanSignal, false);

            }
            // Works the same way for heating bays, clearing the heating signal and its fan.
            if (_calibrationValues.StorageBays.Bays.Any(x => x.Type == StorageBayType.Heating))
            {
                _io?.SetDigitalOutput(OutputDigitalEnum.HeatingBaySignal, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.HeatingBayFanSignal, false);
            }

            // This output and the stage and media container outputs below are written on every
            // call, whatever bays are configured.
            _io?.SetDigitalOutput(OutputDigitalEnum.RobotToolHeatingCoolingSignal, false);

            // The six stage outputs (the two modes, the combined heating/cooling signal and the
            // separate heating and cooling signals) are all set false. Their order does not depend
            // on calibration.
            _io?.SetDigitalOutput(OutputDigitalEnum.StageCoolingMode, false);

            _io?.SetDigitalOutput(OutputDigitalEnum.StageHeatingCoolingSignal, false);

            _io?.SetDigitalOutput(OutputDigitalEnum.StageHeatingSignal, false);

            _io?.SetDigitalOutput(OutputDigitalEnum.StageCoolingSignal, false);

            _io?.SetDigitalOutput(OutputDigitalEnum.StageHeatingMode, false);

            // Only channel 1 of the media container heating and cooling outputs is cleared here.
            _io?.SetDigitalOutput(OutputDigitalEnum.MediaContainerCoolingSignal1, false);

            _io?.SetDigitalOutput(OutputDigitalEnum.MediaContainerHeatingSignal1, false);

            // RobotToolPowerSignal is left untouched on the two QuaviDexLink layout series. On
            // every other model series it is switched off along with the heating and cooling
            // outputs.
            if (_calibrationValues.Default.ModelSeries != ModelSeries.SeriesQuaviDexLinkLayoutA && _calibrationValues.Default.ModelSeries != ModelSeries.SeriesQuaviDexLinkLayoutB)
            {
                _io?.SetDigitalOutput(OutputDigitalEnum.RobotToolPowerSignal, false);
            }

            // A single Universal bay in calibration is enough to clear all 72 universal outputs:
            // cooling, heating and fan channels 1 to 24. This happens no matter how many universal
            // bays are actually listed.
            if (_calibrationValues.StorageBays.Bays.Any(x => x.Type == StorageBayType.Universal))
            {
                _io?.SetDigitalOutput(OutputDigitalEnum.UniversalBayCoolingSignal1, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.UniversalBayCoolingSignal2, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.UniversalBayCoolingSignal3, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.UniversalBayCoolingSignal4, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.UniversalBayCoolingSignal5, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.UniversalBayCoolingSignal6, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.UniversalBayCoolingSignal7, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.UniversalBayCoolingSignal8, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.UniversalBayCoolingSignal9, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.UniversalBayCoolingSignal10, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.UniversalBayCoolingSignal11, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.UniversalBayCoolingSignal12, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.UniversalBayCoolingSignal13, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.UniversalBayCoolingSignal14, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.UniversalBayCoolingSignal15, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.UniversalBayCoolingSignal16, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.UniversalBayCoolingSignal17, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.UniversalBayCoolingSignal18, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.UniversalBayCoolingSignal19, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.UniversalBayCoolingSignal20, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.UniversalBayCoolingSignal21, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.UniversalBayCoolingSignal22, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.UniversalBayCoolingSignal23, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.UniversalBayCoolingSignal24, false);

                // The heating channels use the same 1 to 24 numbering as the cooling channels
                // above.
                _io?.SetDigitalOutput(OutputDigitalEnum.UniversalBayHeatingSignal1, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.UniversalBayHeatingSignal2, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.UniversalBayHeatingSignal3, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.UniversalBayHeatingSignal4, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.UniversalBayHeatingSignal5, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.UniversalBayHeatingSignal6, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.UniversalBayHeatingSignal7, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.UniversalBayHeatingSignal8, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.UniversalBayHeatingSignal9, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.UniversalBayHeatingSignal10, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.UniversalBayHeatingSignal11, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.UniversalBayHeatingSignal12, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.UniversalBayHeatingSignal13, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.UniversalBayHeatingSignal14, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.UniversalBayHeatingSignal15, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.UniversalBayHeatingSignal16, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.UniversalBayHeatingSignal17, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.UniversalBayHeatingSignal18, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.UniversalBayHeatingSignal19, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.UniversalBayHeatingSignal20, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.UniversalBayHeatingSignal21, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.UniversalBayHeatingSignal22, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.UniversalBayHeatingSignal23, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.UniversalBayHeatingSignal24, false);

                // Fan channels 1 to 24 are cleared after the cooling and heating channels of the
                // same bay group.
                _io?.SetDigitalOutput(OutputDigitalEnum.UniversalBayFanSignal1, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.UniversalBayFanSignal2, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.UniversalBayFanSignal3, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.UniversalBayFanSignal4, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.UniversalBayFanSignal5, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.UniversalBayFanSignal6, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.UniversalBayFanSignal7, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.UniversalBayFanSignal8, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.UniversalBayFanSignal9, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.UniversalBayFanSignal10, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.UniversalBayFanSignal11, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.UniversalBayFanSignal12, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.UniversalBayFanSignal13, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.UniversalBayFanSignal14, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.UniversalBayFanSignal15, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.UniversalBayFanSignal16, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.UniversalBayFanSignal17, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.UniversalBayFanSignal18, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.UniversalBayFanSignal19, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.UniversalBayFanSignal20, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.UniversalBayFanSignal21, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.UniversalBayFanSignal22, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.UniversalBayFanSignal23, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.UniversalBayFanSignal24, false);
            }

            // Voltron bays follow the same pattern as the universal bays: any Voltron bay in
            // calibration clears all 24 cooling, 24 heating and 24 fan outputs.
            if (_calibrationValues.StorageBays.Bays.Any(x => x.Type == StorageBayType.Voltron))
            {
                _io?.SetDigitalOutput(OutputDigitalEnum.VoltronBayCoolingSignal1, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.VoltronBayCoolingSignal2, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.VoltronBayCoolingSignal3, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.VoltronBayCoolingSignal4, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.VoltronBayCoolingSignal5, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.VoltronBayCoolingSignal6, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.VoltronBayCoolingSignal7, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.VoltronBayCoolingSignal8, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.VoltronBayCoolingSignal9, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.VoltronBayCoolingSignal10, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.VoltronBayCoolingSignal11, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.VoltronBayCoolingSignal12, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.VoltronBayCoolingSignal13, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.VoltronBayCoolingSignal14, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.VoltronBayCoolingSignal15, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.VoltronBayCoolingSignal16, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.VoltronBayCoolingSignal17, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.VoltronBayCoolingSignal18, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.VoltronBayCoolingSignal19, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.VoltronBayCoolingSignal20, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.VoltronBayCoolingSignal21, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.VoltronBayCoolingSignal22, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.VoltronBayCoolingSignal23, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.VoltronBayCoolingSignal24, false);

                _io?.SetDigitalOutput(OutputDigitalEnum.VoltronBayHeatingSignal1, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.VoltronBayHeatingSignal2, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.VoltronBayHeatingSignal3, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.VoltronBayHeatingSignal4, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.VoltronBayHeatingSignal5, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.VoltronBayHeatingSignal6, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.VoltronBayHeatingSignal7, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.VoltronBayHeatingSignal8, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.VoltronBayHeatingSignal9, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.VoltronBayHeatingSignal10, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.VoltronBayHeatingSignal11, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.VoltronBayHeatingSignal12, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.VoltronBayHeatingSignal13, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.VoltronBayHeatingSignal14, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.VoltronBayHeatingSignal15, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.VoltronBayHeatingSignal16, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.VoltronBayHeatingSignal17, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.VoltronBayHeatingSignal18, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.VoltronBayHeatingSignal19, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.VoltronBayHeatingSignal20, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.VoltronBayHeatingSignal21, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.VoltronBayHeatingSignal22, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.VoltronBayHeatingSignal23, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.VoltronBayHeatingSignal24, false);

                _io?.SetDigitalOutput(OutputDigitalEnum.VoltronBayFanSignal1, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.VoltronBayFanSignal2, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.VoltronBayFanSignal3, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.VoltronBayFanSignal4, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.VoltronBayFanSignal5, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.VoltronBayFanSignal6, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.VoltronBayFanSignal7, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.VoltronBayFanSignal8, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.VoltronBayFanSignal9, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.VoltronBayFanSignal10, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.VoltronBayFanSignal11, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.VoltronBayFanSignal12, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.VoltronBayFanSignal13, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.VoltronBayFanSignal14, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.VoltronBayFanSignal15, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.VoltronBayFanSignal16, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.VoltronBayFanSignal17, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.VoltronBayFanSignal18, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.VoltronBayFanSignal19, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.VoltronBayFanSignal20, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.VoltronBayFanSignal21, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.VoltronBayFanSignal22, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.VoltronBayFanSignal23, false);
                _io?.SetDigitalOutput(OutputDigitalEnum.VoltronBayFanSignal24, false);
            }
            // This line is reached only after every write above has returned.
            Log.Info("TurnOffAllTemperatureOutputChannels done.");
        }
        /// <summary>
        /// Calls Stop only on controllers whose CurrentTemperatureOperationMode is not Off, so an
        /// idle holder or stage gets no Stop call. The output channels are cleared last, after
        /// every Stop call. As a result, the last value this method writes to each listed output is
        /// false.
        /// </summary>
        public void StopAllTemperatureControllers()
        {
            // Bays whose TemperatureToolHolder is null are skipped, so a bay without a holder
            // neither throws nor affects the others.
            foreach (var bay in this.TemperatureStorageBays)
            {
                var toolHolder = bay.TemperatureToolHolder;
                if (toolHolder is not null && toolHolder.CurrentTemperatureOperationMode != TemperatureOperationMode.Off)
                {
                    bay.TemperatureToolHolder.Stop();
                }
            }

            // The robot's holder is considered only when HasTool(true) returns true. Otherwise the
            // robot is skipped entirely and its holder is not read.
            if (this.Robot.HasTool(true))
            {
                var toolHolder = this.Robot.TemperatureToolHolder;
                if (toolHolder is not null && toolHolder.CurrentTemperatureOperationMode != TemperatureOperationMode.Off)
                {
                    this.Robot.TemperatureToolHolder.Stop();
                }
            }

            // The stage may be null, and then nothing is called on it. It is checked after the
            // bays and the robot, so stage Stop runs after tool Stop.
            if (this.PrimaryTemperatureStage is not null && this.PrimaryTemperatureStage.CurrentTemperatureOperationMode != TemperatureOperationMode.Off)
            {
                this.PrimaryTemperatureStage.Stop();
            }

            // Runs on every call, even when no controller needed stopping, so the outputs are
            // forced low each time.
            TurnOffAllTemperatureOutputChannels();
        }
        /// <summary>
        /// Checks only whether the instrument has any tool of a suitable kind in its tool
        /// collections. It does not look at which tool is in a particular bay. HeatingCoolingTools
        /// counts for both modes. Any other mode value returns false. Example: with only
        /// HeatingV2Tools non-empty, Heating gives true and Cooling gives false.
        /// </summary>
        public bool IsToolTemperatureModeAllowed(TemperatureOperationMode mode)
        {
            return mode switch
            {
                TemperatureOperationMode.Cooling => this.CoolingTools.Any() || this.CoolingV2Tools.Any() || this.HeatingCoolingTools.Any(),
                TemperatureOperationMode.Heating => this.HeatingTools.Any() || this.HeatingV2Tools.Any() || this.HeatingCoolingTools.Any(),
                _ => false
            };
        }

        /// <summary>
        /// The tip index, offset, tolerance and monitor mode are not used by the holders here: the
        /// holder's own calibration decides them.
        /// </summary>
        public TemperatureStartResult SetToolTemperature(int tipIndex, TemperatureOperationMode mode, float temperature, TemperatureStorageBay temperatureStorageBay, float temperatureOffset, float temperatureTolerance, TemperatureMonitorMode monitorMode)
        {
            // A non-null bay always uses that bay's holder, even when the robot is holding a tool.
            // A null bay falls back to Robot.TemperatureToolHolder. Mode and temperature are
            // passed unchanged, and the result is whatever the holder's Start returns. No allowed
            // or possible check is made here.
            var toolHolder = temperatureStorageBay != null ? temperatureStorageBay.TemperatureToolHolder : Robot.TemperatureToolHolder;
            return toolHolder.Start(mode, temperature);
        }

        /// <summary>
        /// note: requireUpdate=true is only safe when called from InstrumentSwitch, because the switch to the tool bay has already been finished
        /// </summary>
        public bool IsToolTemperatureModePossible(TemperatureOperationMode mode, TemperatureStorageBay temperatureStorageBay, bool requireUpdate = true)
        {
            // If no tool of a suitable kind exists at all, the method returns before building the
            // list or asking the bay for its tool. That means no update is triggered even when
            // requireUpdate is true.
            if (!this.IsToolTemperatureModeAllowed(mode))
            {
                return false;
            }

            // Builds the set of tool types acceptable for the mode. Voltron is accepted for both
            // heating and cooling. Other modes would leave the list empty, but
            // IsToolTemperatureModeAllowed has already returned false for them, so that case never
            // reaches the check below.
            var possibleToolTypes = new List<ToolType>();
            if (mode == TemperatureOperationMode.Heating)
            {
                // Heating accepts the plain heating tool, both heating ring light types, Voltron
                // and HeatingV2. The cooling-only types are not in this list.
                possibleToolTypes.Add(ToolType.Heating);
                possibleToolTypes.Add(ToolType.HeatingRingLight365);
                possibleToolTypes.Add(ToolType.HeatingRingLight405);
                possibleToolTypes.Add(ToolType.Voltron);
                possibleToolTypes.Add(ToolType.HeatingV2);
            }
            else if (mode == TemperatureOperationMode.Cooling)
            {
                // Cooling accepts Cooling, CoolingV2 and Voltron. The heating ring light types are
                // not accepted for cooling.
                possibleToolTypes.Add(ToolType.Cooling);
                possibleToolTypes.Add(ToolType.CoolingV2);
                possibleToolTypes.Add(ToolType.Voltron);
            }

            // requireUpdate is passed through to CurrentTool. A null bay makes currentTool null,
            // which returns false. Unlike SetToolTemperature, this method never falls back to the
            // robot's tool.
            var currentTool = temperatureStorageBay?.CurrentTool(requireUpdate);
            if (currentTool is null)
            {
                return false;
            }

            // HeatingCooling tools pass for either mode without being in the list. Example: in
            // Cooling mode, a bay holding HeatingRingLight405 is not in {Cooling, CoolingV2,
            // Voltron} and is not HeatingCooling, so the result is false. The same bay in Heating
            // mode gives true.
            return possibleToolTypes.Contains(currentTool.ToolType) || currentTool.ToolType == ToolType.HeatingCooling;
        }
    }
}

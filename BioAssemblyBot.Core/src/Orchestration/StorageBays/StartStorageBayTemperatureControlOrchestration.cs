/*
 * Starts the temperature holder of one temperature-controlled storage bay at a given temperature.
 * Heating or cooling is chosen from the tool type recorded for the bay and, for dual-mode tools,
 * from the bay type or the caller's mode. The constructor stores its arguments and requires a bay
 * with the matching number to exist. Execute looks that bay up again, resolves the mode, and calls
 * Start. Any exception is logged and reported, and Status is set to Faulted.
 */
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Temperature;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BioAssemblyBot.Core.Orchestration.StorageBays
{
    public class StartStorageBayTemperatureControlOrchestration : Components.Orchestration
    {
        private readonly IPhysicalProvider physicalProvider;

        /// <summary>
        /// Matched directly against TemperatureStorageBay.Number with no offset, even though
        /// messages elsewhere show bay numbers plus one.
        /// </summary>
        private readonly int storageBayIndex;

        /// <summary>
        /// Passed unchanged to Start. The log message reports it in °C.
        /// </summary>
        private readonly float temperature;

        /// <summary>
        /// Read only for HeatingCooling or Voltron tools in a Universal or Voltron bay. Everywhere
        /// else the tool type decides. For example, a Heating tool still heats even if Cooling is
        /// passed here.
        /// </summary>
        private readonly TemperatureOperationMode? temperatureOperationMode;

        /// <summary>
        /// Logger is registered under the Stop orchestration's type, so entries from this class
        /// appear under that name.
        /// </summary>
        private readonly log4net.ILog logger = log4net.LogManager.GetLogger(typeof(StopStorageBayTemperatureControlOrchestration));

        public StartStorageBayTemperatureControlOrchestration(IPhysicalProvider physicalProvider, int bayNumber, float temperature, TemperatureOperationMode? temperatureOperationMode)
            : base(nameof(StartStorageBayTemperatureControlOrchestration))
        {
            this.physicalProvider = physicalProvider;
            storageBayIndex = bayNumber;
            this.temperature = temperature;
            this.temperatureOperationMode = temperatureOperationMode;

            List<OrchestrationValidation> requirements = new List<OrchestrationValidation>()
            {
                new OrchestrationValidation(()=> physicalProvider != null, nameof(physicalProvider)),
                new OrchestrationValidation(()=> physicalProvider.TemperatureStorageBays.Any(Requires), nameof(TemperatureStorageBay))
            };

            Requirements = requirements.AsReadOnly();
        }

        public override void Execute()
        {
            Status = OrchestratalStatus.Executing;

            try
            {
                // The bay is looked up again at execution. When no bay matches, the
                // KeyNotFoundException goes to the catch below.
                TemperatureStorageBay storageBay = physicalProvider.TemperatureStorageBays.FirstOrDefault(Satisfies);
                if (storageBay == null)
                {
                    throw new KeyNotFoundException($"Storage Bay with bay number {storageBayIndex} was not " +
                        $"found in {nameof(StopStorageBayTemperatureControlOrchestration)}");
                }

                // Mode comes from HadToolIdentifier.Type, the tool type recorded for the bay,
                // rather than from a tool on the robot.
                ToolType toolType = storageBay.HadToolIdentifier.Type;
                TemperatureOperationMode operationMode;
                // Worked cases: HeatingRingLight405 resolves to Heating, and CoolingV2 to Cooling.
                // A Voltron tool in a Cooling bay resolves to Cooling. A HeatingCooling tool in a
                // Universal bay with caller mode Heating resolves to Heating. The same tool with a
                // null caller mode throws.
                switch (toolType)
                {
                    case ToolType.Heating:
                    case ToolType.HeatingRingLight365:
                    case ToolType.HeatingRingLight405:
                    case ToolType.HeatingV2:
                        operationMode = TemperatureOperationMode.Heating;
                        break;
                    case ToolType.Cooling:
                    case ToolType.CoolingV2:
                        operationMode = TemperatureOperationMode.Cooling;
                        break;
                    case ToolType.HeatingCooling:
                    case ToolType.Voltron:
                        switch (storageBay.Type)
                        {
                            case StorageBayType.Heating:
                                operationMode = TemperatureOperationMode.Heating;
                                break;
                            case StorageBayType.Cooling:
                                operationMode = TemperatureOperationMode.Cooling;
                                break;
                            case StorageBayType.Universal:
                                // A Universal bay cannot infer a direction from its type, so the
                                // caller must supply one. Null throws a plain Exception, which the
                                // catch turns into a fault.
                                if(temperatureOperationMode == null)
                                {
                                    throw new Exception($"{nameof(StorageBayType.Universal)} bay's Temperature Tool requires " +
                                        $"a temperature operation mode value.");
                                }
                                operationMode = (TemperatureOperationMode)temperatureOperationMode;
                                break;
                            case StorageBayType.Voltron:
                                if (temperatureOperationMode == null)
                                {
                                    throw new Exception($"{nameof(StorageBayType.Voltron)} bay's Temperature Tool requires " +
                                        $"a temperature operation mode value.");
                                }
                                operationMode = (TemperatureOperationMode)temperatureOperationMode;
                                break;
                            // Any other bay type, such as Standard, cannot run a dual-mode
                            // temperature tool.
                            default:
                                throw new ArgumentException($"{nameof(TemperatureStorageBay)} Hada Tool which requires {nameof(TemperatureStorageBay)} but the bay is not " +
                                    $"allowed to hold temperature tools.");
                        }
                        break;
                    // A tool type outside the temperature families fails here, before Start is
                    // called.
                    default:
                        throw new ArgumentException($"{nameof(TemperatureStorageBay)} Hada Tool which requires {nameof(TemperatureStorageBay)} but " +
                            $"the tool's type does not deal in temperature.");
                }

                // Called only after a mode has been resolved. Every path that cannot resolve a
                // mode throws before reaching this line.
                storageBay.TemperatureToolHolder.Start(operationMode, temperature);
                logger.Info($"The Temperature-Controlled Storage Bay {storageBayIndex} has been started with {temperature} °C");
            }
            catch (Exception e)
            {
                // The exception event is fired before Status becomes Faulted, so a listener
                // reacting to it still sees Executing.
                logger.Error($"An error occurred while starting the Temperature-Controlled Storage Bay: {e}");
                FireOnExceptionThrown(new OrchestrationException(this, "Failed to start the Temperature-Controlled Storage Bay: "
                                                                       + e.Message));
                Status = OrchestratalStatus.Faulted;
                return;
            }

            Status = OrchestratalStatus.Finished;
        }

        /// <summary>
        /// Used by the constructor's requirement check. Satisfies, used by Execute, applies the
        /// same number match.
        /// </summary>
        private bool Requires(TemperatureStorageBay t)
        {
            return t.Number == storageBayIndex;
        }

        private bool Satisfies(TemperatureStorageBay t)
        {
            return t.Number == storageBayIndex;
        }
    }
}

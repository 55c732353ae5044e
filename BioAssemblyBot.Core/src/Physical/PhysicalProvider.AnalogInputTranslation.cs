/*
 * Maps each analog input channel of the bot to the physical object that channel reports on, and
 * switches off light outputs for the tool the robot currently holds. TranslateToPhysicalObject
 * dispatches on the InputAnalogEnum value. Cooling and heating channels resolve to the first
 * temperature storage bay of that tool type, and numbered ambient and universal channels resolve
 * to the bay with that number. Robot channels resolve to the Robot, while the stage and media
 * container temperature channels resolve to those objects only when their type matches; unknown
 * values throw. TurnOffAllLightOutputChannels reads the robot's current tool and hands its type
 * and identifier to each CALBETOR digital light controller in LightControllers. Both methods read
 * shared PhysicalProvider members (Robot, PrimaryStage, MediaContainers, LightControllers) rather
 * than taking them as arguments.
 */
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.Calibration.Gpio;
using System;
using System.Linq;

namespace BioAssemblyBot.Core.Physical
{
    /// <summary>
    /// Provies relevant physical science objects for the current bio assembly bot
    /// </summary>
    public sealed partial class PhysicalProvider : IPhysicalProvider
    {
        /// <summary>
        /// Gets the corresponding physical object for a given InputAnalogEnum value.
        /// </summary>
        private PhysicalObject TranslateToPhysicalObject(InputAnalogEnum analogEnum)
        {
            // The result starts as null and stays null when a conditional case below finds no
            // matching object. So callers must handle a null return for the stage and media
            // container channels, not only an exception.
            PhysicalObject result = null;
            // Every case either assigns result or leaves it null and breaks. Only values with no
            // case at all reach the default branch and throw.
            switch (analogEnum)
            {
                // The identification channel and the temperature channel of the cooling bay fall
                // through to the same call. Both therefore resolve to the first temperature
                // storage bay for ToolType.Cooling, not to different objects.
                case InputAnalogEnum.CoolingBayToolIdentification:
                case InputAnalogEnum.CoolingBayToolTemperatureValue:
                    result = GetFirstTemperatureStorageBay(ToolType.Cooling);
                    break;
                // The ambient identification channels 1 to 10 each map to the ambient bay whose
                // number equals the channel's suffix. For example, AmbientBayToolIdentification3
                // becomes GetStorageBayByNumber(3, StorageBayType.Ambient).
                case InputAnalogEnum.AmbientBayToolIdentification1:
                    result = GetStorageBayByNumber(1, StorageBayType.Ambient);
                    break;
                case InputAnalogEnum.AmbientBayToolIdentification2:
                    result = GetStorageBayByNumber(2, StorageBayType.Ambient);
                    break;
                case InputAnalogEnum.AmbientBayToolIdentification3:
                    result = GetStorageBayByNumber(3, StorageBayType.Ambient);
                    break;
                case InputAnalogEnum.AmbientBayToolIdentification4:
                    result = GetStorageBayByNumber(4, StorageBayType.Ambient);
                    break;
                case InputAnalogEnum.AmbientBayToolIdentification5:
                    result = GetStorageBayByNumber(5, StorageBayType.Ambient);
                    break;
                case InputAnalogEnum.AmbientBayToolIdentification6:
                    result = GetStorageBayByNumber(6, StorageBayType.Ambient);
                    break;
                case InputAnalogEnum.AmbientBayToolIdentification7:
                    result = GetStorageBayByNumber(7, StorageBayType.Ambient);
                    break;
                case InputAnalogEnum.AmbientBayToolIdentification8:
                    result = GetStorageBayByNumber(8, StorageBayType.Ambient);
                    break;
                case InputAnalogEnum.AmbientBayToolIdentification9:
                    result = GetStorageBayByNumber(9, StorageBayType.Ambient);
                    break;
                case InputAnalogEnum.AmbientBayToolIdentification10:
                    result = GetStorageBayByNumber(10, StorageBayType.Ambient);
                    break;
                // This mirrors the cooling case with ToolType.Heating. The heating identification
                // and temperature channels both resolve to the first heating temperature bay.
                case InputAnalogEnum.HeatingBayToolIdentification:
                case InputAnalogEnum.HeatingBayToolTemperatureValue:
                    result = GetFirstTemperatureStorageBay(ToolType.Heating);
                    break;
                // The universal temperature channels 1 to 24 map to the universal bay with the
                // same number. For example, UniversalBayToolTemperatureValue12 becomes
                // GetStorageBayByNumber(12, StorageBayType.Universal).
                case InputAnalogEnum.UniversalBayToolTemperatureValue1:
                    result = GetStorageBayByNumber(1, StorageBayType.Universal);
                    break;
                case InputAnalogEnum.UniversalBayToolTemperatureValue2:
                    result = GetStorageBayByNumber(2, StorageBayType.Universal);
                    break;
                case InputAnalogEnum.UniversalBayToolTemperatureValue3:
                    result = GetStorageBayByNumber(3, StorageBayType.Universal);
                    break;
                case InputAnalogEnum.UniversalBayToolTemperatureValue4:
                    result = GetStorageBayByNumber(4, StorageBayType.Universal);
                    break;
                case InputAnalogEnum.UniversalBayToolTemperatureValue5:
                    result = GetStorageBayByNumber(5, StorageBayType.Universal);
                    break;
                case InputAnalogEnum.UniversalBayToolTemperatureValue6:
                    result = GetStorageBayByNumber(6, StorageBayType.Universal);
                    break;
                case InputAnalogEnum.UniversalBayToolTemperatureValue7:
                    result = GetStorageBayByNumber(7, StorageBayType.Universal);
                    break;
                case InputAnalogEnum.UniversalBayToolTemperatureValue8:
                    result = GetStorageBayByNumber(8, StorageBayType.Universal);
                    break;
                case InputAnalogEnum.UniversalBayToolTemperatureValue9:
                    result = GetStorageBayByNumber(9, StorageBayType.Universal);
                    break;
                case InputAnalogEnum.UniversalBayToolTemperatureValue10:
                    result = GetStorageBayByNumber(10, StorageBayType.Universal);
                    break;
                case InputAnalogEnum.UniversalBayToolTemperatureValue11:
                    result = GetStorageBayByNumber(11, StorageBayType.Universal);
                    break;
                case InputAnalogEnum.UniversalBayToolTemperatureValue12:
                    result = GetStorageBayByNumber(12, StorageBayType.Universal);
                    break;
                case InputAnalogEnum.UniversalBayToolTemperatureValue13:
                    result = GetStorageBayByNumber(13, StorageBayType.Universal);
                    break;
                case InputAnalogEnum.UniversalBayToolTemperatureValue14:
                    result = GetStorageBayByNumber(14, StorageBayType.Universal);
                    break;
                case InputAnalogEnum.UniversalBayToolTemperatureValue15:
                    result = GetStorageBayByNumber(15, StorageBayType.Universal);
                    break;
                case InputAnalogEnum.UniversalBayToolTemperatureValue16:
                    result = GetStorageBayByNumber(16, StorageBayType.Universal);
                    break;
                case InputAnalogEnum.UniversalBayToolTemperatureValue17:
                    result = GetStorageBayByNumber(17, StorageBayType.Universal);
                    break;
                case InputAnalogEnum.UniversalBayToolTemperatureValue18:
                    result = GetStorageBayByNumber(18, StorageBayType.Universal);
                    break;
                case InputAnalogEnum.UniversalBayToolTemperatureValue19:
                    result = GetStorageBayByNumber(19, StorageBayType.Universal);
                    break;
                case InputAnalogEnum.UniversalBayToolTemperatureValue20:
                    result = GetStorageBayByNumber(20, StorageBayType.Universal);
                    break;
                case InputAnalogEnum.UniversalBayToolTemperatureValue21:
                    result = GetStorageBayByNumber(21, StorageBayType.Universal);
                    break;
                case InputAnalogEnum.UniversalBayToolTemperatureValue22:
                    result = GetStorageBayByNumber(22, StorageBayType.Universal);
                    break;
                case InputAnalogEnum.UniversalBayToolTemperatureValue23:
                    result = GetStorageBayByNumber(23, StorageBayType.Universal);
                    break;
                case InputAnalogEnum.UniversalBayToolTemperatureValue24:
                    result = GetStorageBayByNumber(24, StorageBayType.Universal);
                    break;
                // The universal identification channels 1 to 24 resolve to exactly the same bays
                // as the temperature channels above. UniversalBayToolIdentification5 and
                // UniversalBayToolTemperatureValue5 therefore both return universal bay 5, so
                // renumbering one group without the other would split them.
                case InputAnalogEnum.UniversalBayToolIdentification1:
                    result = GetStorageBayByNumber(1, StorageBayType.Universal);
                    break;
                case InputAnalogEnum.UniversalBayToolIdentification2:
                    result = GetStorageBayByNumber(2, StorageBayType.Universal);
                    break;
                case InputAnalogEnum.UniversalBayToolIdentification3:
                    result = GetStorageBayByNumber(3, StorageBayType.Universal);
                    break;
                case InputAnalogEnum.UniversalBayToolIdentification4:
                    result = GetStorageBayByNumber(4, StorageBayType.Universal);
                    break;
                case InputAnalogEnum.UniversalBayToolIdentification5:
                    result = GetStorageBayByNumber(5, StorageBayType.Universal);
                    break;
                case InputAnalogEnum.UniversalBayToolIdentification6:
                    result = GetStorageBayByNumber(6, StorageBayType.Universal);
                    break;
                case InputAnalogEnum.UniversalBayToolIdentification7:
                    result = GetStorageBayByNumber(7, StorageBayType.Universal);
                    break;
                case InputAnalogEnum.UniversalBayToolIdentification8:
                    result = GetStorageBayByNumber(8, StorageBayType.Universal);
                    break;
                case InputAnalogEnum.UniversalBayToolIdentification9:
                    result = GetStorageBayByNumber(9, StorageBayType.Universal);
                    break;
                case InputAnalogEnum.UniversalBayToolIdentification10:
                    result = GetStorageBayByNumber(10, StorageBayType.Universal);
                    break;
                case InputAnalogEnum.UniversalBayToolIdentification11:
                    result = GetStorageBayByNumber(11, StorageBayType.Universal);
                    break;
                case InputAnalogEnum.UniversalBayToolIdentification12:
                    result = GetStorageBayByNumber(12, StorageBayType.Universal);
                    break;
                case InputAnalogEnum.UniversalBayToolIdentification13:
                    result = GetStorageBayByNumber(13, StorageBayType.Universal);
                    break;
                case InputAnalogEnum.UniversalBayToolIdentification14:
                    result = GetStorageBayByNumber(14, StorageBayType.Universal);
                    break;
                case InputAnalogEnum.UniversalBayToolIdentification15:
                    result = GetStorageBayByNumber(15, StorageBayType.Universal);
                    break;
                case InputAnalogEnum.UniversalBayToolIdentification16:
                    result = GetStorageBayByNumber(16, StorageBayType.Universal);
                    break;
                case InputAnalogEnum.UniversalBayToolIdentification17:
                    result = GetStorageBayByNumber(17, StorageBayType.Universal);
                    break;
                case InputAnalogEnum.UniversalBayToolIdentification18:
                    result = GetStorageBayByNumber(18, StorageBayType.Universal);
                    break;
                case InputAnalogEnum.UniversalBayToolIdentification19:
                    result = GetStorageBayByNumber(19, StorageBayType.Universal);
                    break;
                case InputAnalogEnum.UniversalBayToolIdentification20:
                    result = GetStorageBayByNumber(20, StorageBayType.Universal);
                    break;
                case InputAnalogEnum.UniversalBayToolIdentification21:
                    result = GetStorageBayByNumber(21, StorageBayType.Universal);
                    break;
                case InputAnalogEnum.UniversalBayToolIdentification22:
                    result = GetStorageBayByNumber(22, StorageBayType.Universal);
                    break;
                case InputAnalogEnum.UniversalBayToolIdentification23:
                    result = GetStorageBayByNumber(23, StorageBayType.Universal);
                    break;
                case InputAnalogEnum.UniversalBayToolIdentification24:
                    result = GetStorageBayByNumber(24, StorageBayType.Universal);
                    break;
                // All three robot channels share this branch. The `as` cast to the concrete
                // Physical.Robot yields null instead of throwing when Robot holds some other
                // implementation, and also when Robot is null.
                case InputAnalogEnum.RobotToolIdentification:
                case InputAnalogEnum.RobotToolTemperatureValue:
                case InputAnalogEnum.RobotToolValue:
                    result = Robot as Physical.Robot;
                    break;
                case InputAnalogEnum.StageTemperatureValue:
                    // If PrimaryStage is null, both null-conditional comparisons evaluate to
                    // false, so result stays null. A stage of any type other than HeatingCooling
                    // or Modular also leaves result null.
                    if (PrimaryStage?.StageType == StageType.HeatingCooling ||
                        PrimaryStage?.StageType == StageType.Modular)
                    {
                        // The `as` cast returns null rather than throwing if the stage object does
                        // not derive from PhysicalObject.
                        result = PrimaryStage as PhysicalObject;
                    }
                    break;
                case InputAnalogEnum.MediaContainerTemperatureValue:
                    // Only the first container in MediaContainers is considered. FirstOrDefault
                    // gives null when the sequence is empty.
                    IMediaContainer selectedContainer =
                        MediaContainers.FirstOrDefault();
                    // The null test covers an empty container sequence. When the first container
                    // is not a cooling container, the result is null even if a later container in
                    // the sequence is one.
                    if (selectedContainer != null && selectedContainer.MediaContainerType == MediaContainerType.Cooling)
                    {
                        // As with the stage, the `as` cast turns a container that is not a
                        // PhysicalObject into a null result.
                        result = selectedContainer as PhysicalObject;
                    }
                    break;
                default:
                    // Any enum value without a case ends here, and the message names that value.
                    // Adding a member to InputAnalogEnum therefore needs a matching case above, or
                    // translating that member will throw.
                    throw new System.NotImplementedException($"'{analogEnum}' translation to PhysicalObject not found.");
            }
            // The return value can be null, as described in the conditional cases above, so
            // callers should test it before use.
            return result;
        }

        /// <summary>
        /// Each read returns whatever _calibrationValues holds at that moment. If the field is
        /// reassigned, later reads see the new object, while earlier readers keep the old one.
        /// </summary>
        public CalibrationValues CalibrationValues => _calibrationValues;

        /// <summary>
        /// Turn off all valid light source output channels.
        /// This does not include camera lights.
        /// </summary>
        public void TurnOffAllLightOutputChannels()
        {
            // The log entry is written before the tool check. It appears even when the method then
            // returns without switching anything off.
            Log.Info("LightOff");

            // Determine SLS unit type.
            Tool tool = Robot.CurrentTool();

            // With no tool mounted, the method returns before looking at any controller. No light
            // channel is switched off in that case, and the caller gets no sign of it.
            if (tool == null)
            {
                return;
            }

            // Only CALBETOR digital light controllers are switched off. Controllers of any other type
            // in LightControllers are skipped without notice.
            foreach (var lightController in LightControllers)
            {
                if (lightController is LightController.CALBETOR.CalbetorDigitalLightController calbetorLightController)
                {
                    // Each CALBETOR controller gets the current tool's type and identifier, so the
                    // outputs switched off are those tied to the tool that was mounted when this
                    // method was called.
                    calbetorLightController.LightOff(tool.ToolType, tool.Identifier);
                }
            }
        }

    }
}

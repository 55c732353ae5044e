using BioAssemblyBot.Core.Physical;
using System;
using System.Collections.Generic;

namespace BioAssemblyBot.Core.Orchestration.Utilities
{
    /// <summary>
    /// Required whenever a tool-type will move in or out of a ToolIrradianceCage, but primarily for the TipLightTool when picking up and releasing tips
    /// </summary>
    public static class LightControllerHelper
    {
        /// <summary>
        /// Request a light controller, applicable to the toolType on the robot, to turn on
        /// </summary>
        /// <returns>True if the light controller did turn on, false otherwise</returns>
        public static bool RequestPowerOn(IPhysicalProvider physicalProvider, ToolType? currentToolTypeOnRobotArm, Guid? currentToolIdentifierOnRobotArm)
        {
            // Every argument is required; a missing tool type or tool identifier is reported as
            // ArgumentNullException.
            if (physicalProvider == null)
                throw new ArgumentNullException(nameof(physicalProvider));

            if(!currentToolTypeOnRobotArm.HasValue)
                throw new ArgumentNullException(nameof(currentToolTypeOnRobotArm));

            if(!currentToolIdentifierOnRobotArm.HasValue)
                throw new ArgumentNullException(nameof(currentToolIdentifierOnRobotArm));

            var lightController = physicalProvider.LightControllerForToolType(currentToolTypeOnRobotArm.Value);
            if (lightController == null)
                throw new ArgumentNullException($"Unknown lightcontroller to turn on based on {currentToolTypeOnRobotArm}");

            // Only the first light head configured for this tool type is passed to the controller.
            var lightHead = physicalProvider.CalibrationValues.LightEmitterHardware.GetFirstHead(currentToolTypeOnRobotArm.Value);

            // Whether the light actually turns on is left to the controller, which is given the
            // cage-shielding check. The caller must handle a false result.
            return lightController.RequestPowerOn( 
                physicalProvider.IsToolIrradianceCageShieldingAdequate(),
                new List<global::BioAssemblyBot.Core.Calibration.LightHead.ILightHead>() { lightHead },
                currentToolTypeOnRobotArm,
                currentToolIdentifierOnRobotArm
                );
        }
    }
}

using System.Collections.Generic;
using BioAssemblyBot.Core.Calibration.LightController;
using BioAssemblyBot.Core.Calibration.LightHead;
using BioAssemblyBot.Core.Microcontroller;
using BioAssemblyBot.Core.Physical;

namespace BioAssemblyBot.Core.LightController
{
    /// <summary>
    /// Contract for the curing light controller: powering it, switching lights per tool, and
    /// irradiance calibration.
    /// </summary>
    public interface ILightController
    {
        event System.EventHandler<LightControllerPowerEventArgs> PowerOnComplete;

        event System.EventHandler<LightControllerPowerEventArgs> PowerOffComplete;

        /// <summary>
        /// If cure light allowed, return true, else return false.
        /// </summary>
        bool RequestPowerOn(bool isCageShieldingAdequate, IList<ILightHead> lightHeads, ToolType? toolType, System.Guid? toolUniqueIdentifier);

        /// <summary>
        /// Both arguments default to null, so the light can be powered off without naming a tool.
        /// </summary>
        bool RequestPowerOff(ToolType? toolType = default(ToolType?), System.Guid? toolUniqueIdentifier = default(System.Guid?));

        /// <summary>
        /// Only relevant if the start method returns false.
        /// </summary>
        /// <param name="acceptReject">
        /// True if the operator accepts the risk and should proceed.
        /// False if the operator does not accept the risk and should not proceed.
        /// </param>
        void AcceptOrRejectSafetyConcerns(bool acceptReject);

        /// <summary>
        /// Check this before calling LightOn, since power is requested separately through
        /// RequestPowerOn.
        /// </summary>
        bool HasPowerOn();

        /// <summary>
        /// These limits let callers bound how long they wait for PowerOnComplete or
        /// PowerOffComplete.
        /// </summary>
        int MaximumPowerOnTime();

        int MaximumPowerOffTime();

        /// <summary>
        /// time is optional. When it is null the implementation decides how long the light stays
        /// on.
        /// </summary>
        bool LightOn(ToolType toolType, System.Guid toolUniqueIdentifier, int? time = null);

        bool LightOff(ToolType toolType, System.Guid toolUniqueIdentifier);

        /// <summary>
        /// Turns off all the lights.  Useful for emergency stop.
        /// </summary>
        bool LightsOff();

        IList<bool> GetLightStatus();

        /// <summary>
        /// Both out values are only meaningful when the method returns true.
        /// </summary>
        bool GetWavelengthRange(ToolType toolType, out float minWavelength, out float maxWavelength);

        /// <param name="distance">Distance _in_ meters</param>
        /// <returns>success</returns>
        bool GetIrradianceRange(ToolType toolType, System.Guid toolUniqueIdentifier, LightHeadUsage usage, out float minIrradiance, out float maxIrradiance, out float distance, out string humanReadableResult);

        /// <param name="humanReadableResult">
        /// Status to send back to PC</param>
        /// <returns>success</returns>
        bool SetIrradiance(IList<LightHeadUsage> lightHeadUsages, out string humanReadableResult);

        bool AutoCalibrate(ToolType toolType, out string humanReadableResult);

        /// <summary>
        /// The hours value is only meaningful when the method returns true.
        /// </summary>
        bool GetCalibrationHours(ToolType toolType, out int hours);

        /// <summary>
        /// expired is nullable so an unknown expiry can be reported apart from true or false.
        /// </summary>
        bool GetCalibrationSystemExpiration(out bool? expired);

        /// <param name="distanceFromEmitterToTarget">Distance in meters</param>
        /// <returns>Sucess</returns>
        bool GetDistanceFromEmitterToDefaultTarget(ToolType toolType, out float distanceFromEmitterToTarget);

        /// <summary>
        /// Chooses a lens for the given tool and focusing lens diameter.
        /// </summary>
        Lens GetLens(ToolType toolType, double focusingLensDiameter);
    }
}

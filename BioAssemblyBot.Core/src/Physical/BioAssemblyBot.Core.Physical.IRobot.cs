using BioAssemblyBot.Core.Physical.Robots;
using BioAssemblyBot.Core.Temperature;
using System;
using System.Collections.Generic;

namespace BioAssemblyBot.Core.Physical
{
    /// <summary>
    /// The robot returned by the physical provider, which carries a tool to perform a process.
    /// </summary>
    public interface IRobot
    {
        #region Robot Port Type

        int Number { get; }

        #endregion Robot Port Type

        #region Robot Config

        /// <summary>
        /// Gets or sets the robot type.
        /// </summary>
        RobotType RobotType { get; set; }

        /// <summary>
        /// Gets or sets the robot environment manipulation type.
        /// </summary>
        RobotEnvironmentManipulationType EnvironmentManipulationType { get; set; }

        /// <summary>
        /// Gets or sets the robot controller type.
        /// </summary>
        RobotControllerType ControllerType { get; set; }

        /// <summary>
        /// Gets or sets the mounting base type.
        /// </summary>
        RobotMountingBase MountingBase { get; set; }

        /// <summary>
        /// Checked before Flip is changed.
        /// </summary>
        bool CanFlipArm();
        /// <summary>
        /// Gets or sets whether the robot is flipped.
        /// </summary>
        RobotFlip Flip { get; set; }

        #endregion Robot Config

        /// <summary>
        /// Returns false when the robot could not be brought up.
        /// </summary>
        bool Initialize();

        /// <summary>
        /// Power and path settings that this robot allows.
        /// </summary>
        bool GetAllowedPowerLowSetting();

        bool GetAllowedPowerHighSetting();

        bool GetDefaultAllowedContinuousPathSetting();

        bool GetAllowedMovementOutsideCageSetting();

        /// <summary>
        /// Required reset time after power cycling RC in seconds (RC SC2)
        /// Exception for delta where required reset time is actually subtracted from original elapsed time.
        /// Example:  10 seconds
        /// </summary>
        int GetRequiredResetTime();

        /// <summary>
        /// Returns false if the reset state could not be cleared.
        /// </summary>
        bool ResolveResetStateIssues();

        #region Fixed Interface Members

        void AddTool(Tool tool);

        void RemoveTool();

        /// <summary>
        /// With delay true the read waits before returning; pass false for an immediate read.
        /// </summary>
        Tool CurrentTool(bool delay = true);

        bool HasTool(bool delay = true);

        /// <summary>
        /// Turns a raw identification signal into a tool identity.
        /// </summary>
        ToolIdentifier IdentifyTool(ushort signal);

        RobotTemperatureToolHolder TemperatureToolHolder { get; }

        // Runs the tool identification algorithm on the given robot analog input value.
        void SetAnalogInput(ushort analogInputValue);

        /// <summary>
        /// Returns false when the output could not be set.
        /// </summary>
        bool SetRobotDigitalOutput(int channel, bool value);

        /// <summary>
        /// These three put a heating-cooling tool in one mode each.
        /// </summary>
        void SelectHeatingCoolingToolAsHeating();

        void SelectHeatingCoolingToolAsCooling();

        void SelectHeatingCoolingToolAsDeactivated();

        #endregion Fixed Interface Members

        #region System Movement Spec

        /// <summary>
        /// Precision figures for straight and curved motion.
        /// </summary>
        double RepeatabilityPrecision { get; }

        double CurveRepeatabilityPrecision { get; }

        #region Speed Specs

        /// <summary>
        /// Upper limits for linear and rotational motion.
        /// </summary>
        double MaximumSpeed { get; }

        double MaximumAcceleration { get; }

        double MaximumRotationalSpeed { get; }

        double MaximumRotationalAcceleration { get; }

        #endregion Speed Specs

        #region Range Specs

        double SafetyRepeatabilityRange { get; }

        #endregion

        #endregion

        #region Communication

        /// <summary>
        /// Timeouts used when talking to the robot controller.
        /// </summary>
        int DropToolTimeout { get; }

        int RobotControllerBootTimeSeconds { get; }

        int PreventPowerCycleAfterServiceStartMinutes { get; }

        #endregion

        /// <summary>
        /// One entry per health item checked.
        /// </summary>
        List<RobotHealth> GetHealth();
    }
}

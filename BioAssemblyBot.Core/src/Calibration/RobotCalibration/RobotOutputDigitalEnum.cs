using System;

namespace BioAssemblyBot.Core.Calibration.RobotCalibration
{
    /// <summary>
    /// Digital Output Channels for use with Bio Robot arm
    /// </summary>
    [Serializable]
    public enum RobotOutputDigitalEnum
    {
        /// <summary>
        /// Controls the primary dispense for the tool
        /// </summary>
        DispenserPrimary = -1001,

        /// <summary>
        /// Controls the secondary dispense for the tool
        /// </summary>
        DispenserSecondary = -1002,

        /// <summary>
        /// Controls the Schunk functionality
        /// </summary>
        EngageSchunk = -1003,

        /// <summary>
        /// Controls the Schunk functionality
        /// </summary>
        DisengageSchunk = -1004,

        /// <summary>
        /// Turns the hepa power on and off.
        /// </summary>
        HEPAPower = -1006,

        /// <summary>
        /// Turns the light controller power on and off.
        /// </summary>
        LightControllerPower = -1007,

        /// <summary>
        /// Controls the reset relay for door safety.
        /// </summary>
        DoorSafetyResetRelay = -1008,

        /// <summary>
        /// Controls the power for the relay for the tip detect vision system.
        /// </summary>
        CameraTipDetectPowerRelay = -1009,

        /// <summary>
        /// Control the power for the camera in the tip detect vision system.
        /// </summary>
        CameraTipDetectCameraPowerRelay = -1010,

        /// <summary>
        /// Controls the reset relay for circuit breaker 1.
        /// </summary>
        CircuitBreaker1ResetRelay = -1011,

        /// <summary>
        /// Controls the reset relay for circuit breaker 2.
        /// </summary>
        CircuitBreaker2ResetRelay = -1012,

        /// <summary>
        /// Controls the reset relay for circuit breaker 3.
        /// </summary>
        CircuitBreaker3ResetRelay = -1013,

        /// <summary>
        /// Controls M-Guard reset relay for bio robotic arm.
        /// </summary>
        MGuardResetRelay = -1014,

        /// <summary>
        /// Controls ethernet switch reset relay for bio robotic arm.
        /// </summary>
        EthernetSwitchResetRelay = -1015,

        /// <summary>
        /// Controls USB Hub reset relay for bio robotic arm.
        /// </summary>
        USBHubResetRelay = -1016,

        /// <summary>
        /// Controls Hercules COM reset relay for bio robotic arm.
        /// </summary>
        HerculesCOMResetRelay = -1017,

        /// <summary>
        /// Controls Safety Relay reset relay for bio robotic arm.
        /// </summary>
        SafetyRelayResetRelay = -1018,

        /// <summary>
        /// Controls Festo reset relay for bio robotic arm.
        /// </summary>
        FestoResetRelay = -1019,

        /// <summary>
        /// Controls Hercules reset relay for bio robotic arm.
        /// </summary>
        HerculesResetRelay = -1020,

        /// <summary>
        /// Controls PLC reset relay for bio robotic arm.
        /// </summary>
        PLCRelayResetRelay = -1021,

        /// <summary>
        /// Controls reset of dispenser device
        /// </summary>
        DispenserDeviceReset = -1022,

        /// <summary>
        /// Controls reset of dispenser software
        /// </summary>
        DispenserServerReset = -1023,

        /// <summary>
        /// Controls reset of the vision tip detect device.
        /// </summary>
        VisionTipDetectDeviceReset = -1024,

        /// <summary>
        /// Controls the reset of the camera on the vision tip detect device.
        /// </summary>
        VisionTipDetectCameraReset = -1025,

        /// <summary>
        /// Controls the power on the backlight on the vision tip detect device.
        /// </summary>
        VisionTipDetectBacklightPower = -1026,

        /// <summary>
        /// Controls the Light Curtain work enabling and disabling
        /// </summary>
        LightCurtainDisable = -1027,

        /// <summary>
        /// Represents a channel that is in a unknown state.
        /// </summary>
        Unknown = -9998,
    }
}

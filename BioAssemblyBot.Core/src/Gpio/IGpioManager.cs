/*
 * Declares the central GPIO surface of the bot: per-device diagnostic snapshots of digital and
 * analog inputs and outputs, reads and writes addressed either by logical enums or by device
 * identifier and channel, and one change event per named safety or state signal such as doors,
 * gloveboxes, circuit breakers and emergency buttons. Several named signals also have a bool
 * member, so a caller can either subscribe or poll. The interface fixes no call order around Run.
 */
using System;
using System.Collections.Generic;
using BioAssemblyBot.Core.Calibration.Gpio;
using BioAssemblyBot.Core.Gpio.Diagnostic;
using BioAssemblyBot.Core.Physical;

namespace BioAssemblyBot.Core.Gpio
{
    public interface IGpioManager
    {
        /// <summary>
        /// Carries a per-device digital input snapshot; DigitalInputs(deviceId) returns the same
        /// type, so pushed and polled readings share one shape.
        /// </summary>
        event EventHandler<DiagnosticDigitalInputsChangedEventArgs> DigitalInputsChanged;

        event EventHandler<DiagnosticDigitalOutputsChangedEventArgs> DigitalOutputsChanged;

        event EventHandler<DiagnosticAnalogInputsChangedEventArgs> AnalogInputsChanged;

        event EventHandler<DiagnosticAnalogOutputsChangedEventArgs> AnalogOutputsChanged;

        /// <summary>
        /// The robot pair reuses the general digital argument types, and GetRobotDigitalInputs and
        /// GetRobotDigitalOutputs return those same types for polling.
        /// </summary>
        event EventHandler<DiagnosticDigitalInputsChangedEventArgs> RobotDigitalInputsChanged;

        event EventHandler<DiagnosticDigitalOutputsChangedEventArgs> RobotDigitalOutputsChanged;

        /// <summary>
        /// From here on each event carries DiscreteValueChangedEventArgs for one named signal;
        /// some, such as LeftDoor, the gloveboxes, Lights and ToolOnArm, have a matching bool
        /// member further down.
        /// </summary>
        event EventHandler<DiscreteValueChangedEventArgs> DisplacementQ2Changed;

        /// <summary>
        /// EstopActive is the polling counterpart of this event.
        /// </summary>
        event EventHandler<DiscreteValueChangedEventArgs> EStopChanged;

        /// <summary>
        /// Six push-button events follow; none has a dedicated bool member in this interface.
        /// </summary>
        event EventHandler<DiscreteValueChangedEventArgs> EmergencyPushButtonChanged;

        event EventHandler<DiscreteValueChangedEventArgs> EmergencyPushButtonAlternateChanged;

        event EventHandler<DiscreteValueChangedEventArgs> EmergencyPushButtonFrontChanged;

        event EventHandler<DiscreteValueChangedEventArgs> EmergencyPushButtonLeftChanged;

        event EventHandler<DiscreteValueChangedEventArgs> EmergencyPushButtonRightChanged;

        event EventHandler<DiscreteValueChangedEventArgs> EmergencyPushButtonBackChanged;

        event EventHandler<DiscreteValueChangedEventArgs> GeneralDoorSafetyChanged;

        event EventHandler<DiscreteValueChangedEventArgs> CircuitBreaker1Changed;

        event EventHandler<DiscreteValueChangedEventArgs> CircuitBreaker2Changed;

        event EventHandler<DiscreteValueChangedEventArgs> CircuitBreaker3Changed;

        event EventHandler<DiscreteValueChangedEventArgs> LeftDoorChanged;

        event EventHandler<DiscreteValueChangedEventArgs> LeftFrontDoorChanged;

        event EventHandler<DiscreteValueChangedEventArgs> RightFrontDoorChanged;

        event EventHandler<DiscreteValueChangedEventArgs> RightDoorChanged;

        event EventHandler<DiscreteValueChangedEventArgs> FullFrontDoorChanged;

        event EventHandler<DiscreteValueChangedEventArgs> FullBackDoorChanged;

        event EventHandler<DiscreteValueChangedEventArgs> LeftRearEnclosureDoorChanged;

        event EventHandler<DiscreteValueChangedEventArgs> RightRearEnclosureDoorChanged;

        event EventHandler<DiscreteValueChangedEventArgs> BenchtopEnclosureChanged;

        event EventHandler<DiscreteValueChangedEventArgs> LightCurtainFrontChanged;

        event EventHandler<DiscreteValueChangedEventArgs> TipDetectChanged;

        event EventHandler<DiscreteValueChangedEventArgs> ImagerDoorChanged;

        event EventHandler<DiscreteValueChangedEventArgs> ImagerEnclosureFrontDoorChanged;

        event EventHandler<DiscreteValueChangedEventArgs> ImagerEnclosureLeftDoorChanged;

        event EventHandler<DiscreteValueChangedEventArgs> ImagerEnclosureRightDoorChanged;

        event EventHandler<DiscreteValueChangedEventArgs> ImagerEnclosureRearDoorChanged;

        /// <summary>
        /// ImagerDoorsSafety is the only imager door signal with a polling property here; the
        /// individual imager door events above have none.
        /// </summary>
        event EventHandler<DiscreteValueChangedEventArgs> ImagerDoorsSafetyChanged;

        event EventHandler<DiscreteValueChangedEventArgs> LightsChanged;

        event EventHandler<DiscreteValueChangedEventArgs> ToolOnArmChanged;

        event EventHandler<DiscreteValueChangedEventArgs> LeftGloveboxChanged;

        event EventHandler<DiscreteValueChangedEventArgs> RightGloveboxChanged;

        event EventHandler<DiscreteValueChangedEventArgs> FrontGloveboxChanged;

        event EventHandler<DiscreteValueChangedEventArgs> BackGloveboxChanged;

        void Run();

        DiagnosticDigitalInputsChangedEventArgs DigitalInputs(string deviceId);

        DiagnosticDigitalOutputsChangedEventArgs DigitalOutputs(string deviceId);

        DiagnosticAnalogOutputsChangedEventArgs AnalogOutputs(string deviceId);

        DiagnosticAnalogInputsChangedEventArgs AnalogInputs(string deviceId);

        /// <summary>
        /// Nullable result: callers must handle null apart from false rather than reading a missing
        /// value as off.
        /// </summary>
        bool? GetDigitalInput(InputDigitalEnum inputDigitalEnum);

        bool SetDigitalInput(InputDigitalEnum inputDigitalEnum, bool value);

        /// <summary>
        /// Raw overload by device and channel; channel is int?, so null is an allowed argument here
        /// and in the matching output overload.
        /// </summary>
        bool SetDigitalInput(string deviceId, int? channel, bool value);

        bool? GetDigitalOutput(OutputDigitalEnum outputDigitalEnum);

        bool SetDigitalOutput(OutputDigitalEnum outputDigitalEnum, bool value);

        /// <summary>
        /// Batch write of logical output and value pairs with a single bool result, so a false does
        /// not identify which pair it concerns.
        /// </summary>
        bool SetDigitalOutputs(List<Tuple<OutputDigitalEnum, bool>> outDigitalEnumValueList);

        bool SetDigitalOutput(string deviceId, int? channel, bool value);

        /// <summary>
        /// Duty cycle and frequency are plain ints with no unit or range given in the signature.
        /// </summary>
        bool SetDigitalOutputPwm(OutputDigitalEnum outputDigitalEnum, bool enabled, int dutyCycle, int frequency);

        bool SetAnalogOutputFloat(OutputAnalogEnum outputAnalogEnum, float value);

        bool SetAnalogOutputInt(OutputAnalogEnum outputAnalogEnum, int value);

        /// <summary>
        /// Analog inputs can be set as well as read, in int and float forms like the analog
        /// outputs.
        /// </summary>
        bool SetAnalogInputStateInt(InputAnalogEnum inputAnalogEnum, int value);

        bool SetAnalogInputStateFloat(InputAnalogEnum inputAnalogEnum, float value);

        ushort BallparkFrameRate(string deviceId);

        IGpioDevice FindDevice(string deviceId);

        bool Lights { get; }

        /// <summary>
        /// Takes an IPhysicalProvider just as IMicrocontroller.SetLights does, plus a device
        /// identifier; Lights gives the light state for polling.
        /// </summary>
        void SetLights(string deviceId, bool state, IPhysicalProvider physicalProvider);

        /// <summary>
        /// This will beep if there is no Tool in the Tool holder to warn the user to go install the tool.
        /// </summary>
        bool ToolOnArm { get; }

        /// <summary>
        /// Capability check paired with AutomaticallyResetRobotControllerAsync, whose off time is a
        /// ushort in milliseconds, capping it at 65535 ms, about 65.5 s.
        /// </summary>
        bool CanAutomaticallyResetRobotController();

        System.Threading.Tasks.Task AutomaticallyResetRobotControllerAsync(string deviceId, ushort offTimeMs);

        /// <summary>
        /// Aggregate check over safety signals; the signature does not say which ones it includes.
        /// </summary>
        bool AllSafetyElements();

        bool LeftDoor { get; }

        bool LeftFrontDoor { get; }

        bool RightFrontDoor { get; }

        bool RightDoor { get; }

        bool LeftRearEnclosureDoor { get; }

        bool RightRearEnclosureDoor { get; }

        bool ImagerDoorsSafety { get; }

        bool GeneralDoorSafety { get; }

        bool LeftGlovebox { get; }

        bool RightGlovebox { get; }

        bool FrontGlovebox { get; }

        bool BackGlovebox { get; }

        /// <summary>
        /// Separate from the four per-position glovebox flags above.
        /// </summary>
        bool GloveboxPresent { get; }

        /// <summary>
        /// True if the safety limit switch is tripped,
        /// indicating the lid to the cage is not shut properly.
        /// </summary>
        bool BenchtopEnclosure();

        /// <summary>
        /// Returns true if the physical emergency stop button is pressed,
        /// or the software emergency stop signal is in e-stop mode.
        /// </summary>
        bool EstopActive { get; }

        /// <summary>
        /// Return the RAW readings of the Digital inputs from the bot.
        /// </summary>
        DiagnosticDigitalInputsChangedEventArgs GetRobotDigitalInputs();

        /// <summary>
        /// Return the RAW readings of the Digital outputs from the bot.
        /// </summary>
        DiagnosticDigitalOutputsChangedEventArgs GetRobotDigitalOutputs();
    }
}

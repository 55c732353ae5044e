using System;
using System.Text.RegularExpressions;

namespace Calbetor.Hardware.MotorController.Devices.Zaber.Commands
{
    /// <summary>
    /// Base class to create Zaber commands
    /// </summary>
    public abstract class ZaberCommand
    {
        /// <summary>
        /// The command string to send to the device
        /// </summary>
        public string CommandString { get; protected set; }

        /// <summary>
        /// Whether the device responds to this command or not
        /// </summary>
        public bool RequiresResponse { get; }

        /// <summary>
        /// Raised if a response to a sent message is received but was rejected
        /// True if command was rejected
        /// </summary>
        public EventHandler<bool> DeviceError;

        /// <summary>
        /// Regex to parse response from the device for this command
        /// </summary>
        protected Regex ResponseRegex;

        /// <summary>
        /// The command that the device can perform
        /// </summary>
        protected abstract string Command { get; }

        /// <summary>
        /// Zaber device to send the command to
        /// </summary>
        protected ZaberBase ZaberDevice;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="device">Zaber Device</param>
        /// <param name="requiresResponse">Does the command require a response from the device</param>
        protected ZaberCommand(ZaberBase device, bool requiresResponse = true)
        {
            ZaberDevice = device;
            // Command is virtual and is read here, inside the base constructor, before any derived
            // constructor has run, so it must not depend on derived fields. Most subclasses
            // overwrite CommandString afterwards anyway.
            CommandString = Command ?? "";
            // Every instance subscribes its own handler, so raising DeviceError throws
            // NotSupportedException unless a subclass overrides HandleDeviceError.
            DeviceError += HandleDeviceError;
            RequiresResponse = requiresResponse;
        }

        /// <summary>
        /// Method to parse the response from a Zaber device to this request
        /// </summary>
        /// <param name="sender">Who sent this event</param>
        /// <param name="args">Response from Zaber device</param>
        public abstract bool HandleResponse(object sender, ZaberReturnValueEventArgs args);

        /// <summary>
        /// Method to process errors in a response
        /// By default, an exception is thrown, this should be overridden for handling errors
        /// </summary>
        /// <param name="sender">Who sent this event</param>
        /// <param name="eventArgs">Event args</param>
        protected virtual void HandleDeviceError(object sender, bool eventArgs)
        {
            // This is the default for any rejected reply; subclasses that expect rejections must
            // override it.
            throw new NotSupportedException();
        }
    }
}

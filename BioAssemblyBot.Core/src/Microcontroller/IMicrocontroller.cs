/*
 * Microcontroller contract: connection lifecycle through Connect, Disconnect and Run with
 * Connected and Ready flags and a ConnectionStateChanged event, frame-rate readouts, a
 * robot-controller reset, light switching, a settable dispenser provider, and analog events for
 * tool identity and several temperatures plus a status-message event. Reset off time and frame
 * rates are ushort, so the off time tops out at 65535 ms. IGpioManager offers per-device
 * counterparts of SetLights, BallparkFrameRate and the reset.
 */
using System;
using BioAssemblyBot.Core.Gpio;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Physical.Dispenser;

namespace BioAssemblyBot.Core.Microcontroller
{
    public interface IMicrocontroller
    {
        void ResetRobotController(ushort offTimeMs);

        /// <summary>
        /// Neccessary so the gui can know the lights state.
        /// </summary>
        bool Lights { get; }

        void SetLights(bool state, IPhysicalProvider provider);

        IDispenserProvider Dispenser { get; set; }

        event EventHandler<MicrocontrollerInputAnalogEventArgs> OnRobotToolValueChangedEvent;

        event EventHandler<MicrocontrollerInputAnalogEventArgs> OnStageTemperatureValueChangedEvent;

        event EventHandler<MicrocontrollerInputAnalogEventArgs> OnMediaContainerTemperatureValueChangedEvent;

        event EventHandler<MicrocontrollerInputAnalogEventArgs> OnRobotToolIdentificationChangedEvent;

        event EventHandler<MicrocontrollerInputAnalogEventArgs> OnStorageBayToolIdentificationChangedEvent;

        event EventHandler<MicrocontrollerInputAnalogEventArgs> OnRobotToolTemperatureValueChangedEvent;

        event EventHandler<MicrocontrollerInputAnalogEventArgs> OnStorageBayTemperatureValueChangedEvent;

        event EventHandler<MicrocontrollerStatusUpdateEventArgs> OnStatusMessageReceivedEvent;

        event EventHandler<DiscreteValueChangedEventArgs> ValueChanged;

        event EventHandler ConnectionStateChanged;

        void Run();

        bool Connected { get; }

        bool Ready { get; }

        void Connect();

        void Disconnect();

        ushort CurrentFrameRate { get; }

        ushort BallparkFrameRate { get; }
    }
}

/*
 * Base for Maestro commands: each subclass builds FullCommand, the bytes to send, in its
 * constructor, says how many reply bytes to read, and parses those bytes in HandleResponse, while
 * MaestroBase does the sending and reading.
 */
using System;
using System.Collections.Generic;

namespace Calbetor.Hardware.MotorController.Devices.Pololu.Commands.Maestro
{
    public abstract partial class MaestroCommand
    {
        protected MaestroBase MaestroDevice;
        public EventHandler<bool> DeviceError;
        protected abstract byte Command { get; }
        protected byte PololuProtocolByte => 0xAA;
        public List<byte> FullCommand { get; protected set; }
        public abstract uint ExpectsResponseNumberOfBytes();
        public abstract bool HandleResponse(object sender, MaestroReturnValueEventArgs args);

        protected MaestroCommand(MaestroBase device)
        {
            this.MaestroDevice = device;
            this.FullCommand = new List<byte>();
            this.DeviceError += this.HandleDeviceError;
        }

        /// <summary>
        /// Joins two full 8-bit reply bytes, low first: 0x70 and 0x17 give 0x1770, which is 6000.
        /// </summary>
        protected static void ConvertTwoBytesToResponse(byte positionLow, byte positionHigh, out uint position)
        {
            position = (((uint) positionHigh) << 8) + positionLow;
        }

        /// <summary>
        /// Splits a value into two 7-bit bytes, low first: 6000 gives 112 and 46; bits above bit 13
        /// are dropped.
        /// </summary>
        protected static void ConvertToTwoBytes(uint value, out byte valueLow, out byte valueHigh)
        {
            valueLow = (byte)(value & 0x7F);
            valueHigh = (byte) ((value & 0x3F80) >> 7);
        }
    }
}

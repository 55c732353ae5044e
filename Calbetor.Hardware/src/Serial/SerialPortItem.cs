using System;

namespace Calbetor.Hardware.Serial
{
    /// <summary>
    /// Pairs a serial port with the lock that guards its transmit cycle.
    /// </summary>
    public class SerialPortItem
    {

        /// <summary> Allows the transmit to be locked durring each transmit cycle. </summary>
        public object PortLock = new object();

        /// <summary> The serial port used to communicate with the instrument. </summary>
        public System.IO.Ports.SerialPort Port = new System.IO.Ports.SerialPort();
        /// <summary>
        /// Stays DateTime.MinValue until a close time is stored, so a port that was never closed
        /// reads as closed long ago.
        /// </summary>
        public DateTime LastClosed = DateTime.MinValue;

    };
}

namespace BioAssemblyBot.Core.Calibration.Microcontroller
{
    using BioAssemblyBot.Core.Calibration.Gpio;

    using log4net;

    using System;
    using System.Xml.Serialization;

    [Serializable]
    public sealed class MicrocontrollerChannelCalibration : GpioBaseCalibration
    {
        /// <summary>
        /// Not used anywhere in this class.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(typeof(MicrocontrollerChannelCalibration));

        /// <summary>
        /// Gets or sets the status update mode that the microcontroller will run with.
        /// </summary>
        [XmlAttribute]
        public StatusUpdateMode StatusUpdateMode;

        /// <summary>
        /// Gets or sets the ReceiveTimeout on the ISerialCommunication object
        /// </summary>
        /// <remarks>
        /// This property should not be changed when SerialPort.IsOpened == true
        /// </remarks>
        [XmlAttribute]
        public int ReceiveTimeoutMs = 1000;

        /// <summary>
        /// Initializes a new instance of the <see cref="MicrocontrollerChannelCalibration"/> class.
        /// </summary>
        public MicrocontrollerChannelCalibration()
        {
            // Push is the default mode, and a value present in the XML replaces it.
            this.StatusUpdateMode = StatusUpdateMode.Push;
        }
    }
}

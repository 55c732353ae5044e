using System;
using System.Xml.Serialization;

namespace BioAssemblyBot.Core.Calibration.Gpio
{
    /// <summary>
    /// A GpioService has the GPIO channels
    /// </summary>
    [Serializable]
    public class GpioService : GpioBaseCalibration
    {
        /// <summary>
        /// The address is a cluster used to share the GPIO. The GpioService is
        /// the Client, the server end is the GpioServer
        /// </summary>
        [XmlAttribute]
        public string ServiceAddress;

        /// <summary>
        /// A service listed but switched off is not connected to.
        /// </summary>
        [XmlAttribute]
        public bool Enabled { get; set; } = true;

        private static readonly log4net.ILog logger = log4net.LogManager.GetLogger(typeof(GpioService));
    }
}

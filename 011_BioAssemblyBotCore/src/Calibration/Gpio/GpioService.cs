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

        private static readonly log4net.ILog logger = log4net.LogManager.GetLogger(typeof(GpioService));
    }
}

using System;
using System.Collections.Generic;
using System.Linq;

namespace BioAssemblyBot.Core.Calibration.Gpio
{
    /// <summary>
    /// This class is used to define the names of the channels of GPIO hardware
    /// , it is constructed by the consumers of the API, and used by the GPIO Manager.
    /// 
    /// A GpioService channel is the service client and the channel on the server. This is a discreet
    /// relationship 1:1, it should not have a 1:n(many). The rules on what is in the service client and
    /// server are not concrete yet. This is expected to evolve.
    /// </summary>
    [Serializable]
    public sealed class GpioCalibration
    {
        /// <summary>
        /// GpioServices, linked the GPIO server
        /// </summary>
        public GpioCalibration()
        {
            GpioServices = new List<GpioService>();
        }

        /// <summary>
        /// GPIO Service   
        /// </summary>
        public List<GpioService> GpioServices { get; set; }

        /// <summary>
        /// Returns null when no service has this address. The first match wins if an address is
        /// listed twice.
        /// </summary>
        public GpioService GetServiceByAddress(string address)
        {
            return GpioServices.FirstOrDefault(gs => gs.ServiceAddress == address);
        }
    }
}

using System;
using System.Collections.Generic;
using CALBETOR.Core.Geometry;

namespace BioAssemblyBot.Core.Calibration
{
    /// <summary>
    /// Single-channel pipette settings. The members marked Obsolete are kept so older calibration
    /// files still deserialize.
    /// </summary>
    [Serializable]
    public sealed class PipetteCalibration
    {
        /// <summary>
        /// Send, receive and initialization defaults are all 5000.
        /// </summary>
        public int SendTimeout { get; set; } = 5000;
        public int ReceiveTimeout { get; set; } = 5000;
        public int InitializationDelay { get; set; } = 5000;
        public int InitRetryAttemptMax { get; set; } = 5;
        /// <summary>
        /// The stuck-tip ejector jog moves 0.1 at a rate of 1 per second, so a jog lasts about 0.1
        /// seconds.
        /// </summary>
        public double FreeStuckTipEjectorJogVolume { get; set; } = 0.1;
        public double FreeStuckTipEjectorJogRate { get; set; } = 1; //1 ul per second fill rate
        /// <summary>
        /// At 0.023 per step, 1000 steps move 23 units.
        /// </summary>
        public double VolumePerStepIncrement { get; set; } = 0.023;
        
        [Obsolete]
        public String PipetteIdentifier;
        
        [Obsolete]
        public float DemoWellPlateTopZHeight;
        
        [Obsolete]
        public float DemoDispenseWellAmount;
        
        [Obsolete]
        public float DemoTipCapacity;
        
        [Obsolete]
        public float TipCapacity;
        
        [Obsolete]
        public Point3d DemoReservoirCenterPosition;
        
        [Obsolete]
        public Point3d DemoWellPlateA1;
        
        [Obsolete]
        public Point3d DemoWellPlateH12;
        
        [Obsolete]
        public float DemoAboveReservoirDelta;
        
        [Obsolete]
        public float DemoRobotArmSpeed;
        
        [Obsolete]
        public float DemoRobotArmAcceleration;

        /// <summary>
        /// Initialized so an old file with no pattern still yields an empty list.
        /// </summary>
        [Obsolete]
        public List<String> DemoPattern = new List<string>();

        /// <summary>
        /// Off by default, since bool defaults to false when a file omits it.
        /// </summary>
        public bool EnablePressureStreaming { get; set; }

        /// <summary>
        ///     Overrides the IP address of the pipette in the 
        ///     PipetteBaseConfiguration. This enables multiple robots to use 
        ///     the same hardware service to be utilized by teh calibration files. The hardware 
        ///     service is normally configured using the "calibration.default.public.xml".
        /// 
        ///     When this value is populated with data this means that the hardware 
        ///     service specified here will be used when initializing hardware 
        ///     for this robot instance. 
        /// 
        ///     If the value is NULL or blank then the hardware service specified 
        ///     by the configuration file is used.
        /// 
        ///     The serivce IP address should be specified including the port in the 
        ///     standard form below:
        /// 
        ///     http://203.0.113.4:5678/somehost
        /// 
        ///     203.0.113.4 - A valid IP address for the host.
        ///     5678    - A valid port for the service to be hosted on. 
        ///     somehost - The hyper-text transfer protocol virutal directory 
        ///                to use for this service. Similar to '/Default'
        /// </summary>
        [Obsolete]
        public String PipetteServiceAddress { get; set; }
    }
}

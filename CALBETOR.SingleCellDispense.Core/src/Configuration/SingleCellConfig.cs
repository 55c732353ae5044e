using System;
using System.Security.Cryptography;

namespace CALBETOR.SingleCellDispense.Core.Configuration
{
    // JSON deserialization creates and sets the properties
    #pragma warning disable CS8618
    public sealed class SingleCellConfig
    {
        /// <summary>
        /// Version of the current configuration
        /// </summary>
        public string Version { get; set; } = string.Empty;
         
        /// <summary>
        /// The port of the inference server
        /// </summary>
        public int InferenceServerPort { get; set; }
        
        /// <summary>
        /// The address of the inference server
        /// </summary>
        public string InferenceServerAddress { get; set; } = string.Empty;
        
        /// <summary>
        /// The percentage you would like to increment the pump after a timeout
        /// </summary>
        public float DispensePressureIncreaseIncrementAfterTimeout { get; set; }

        /// <summary>
        /// Stops the dispense command at a certain pressure value under normal circumstances. The pump will go 
        /// to atmospheric pressure under normal circumstances to stop the fluid flow.
        /// This flag can disable the atmosphere go to pressure setting so the pump will stop and maintain a pressure value
        /// instead of going to atmosphere.
        /// </summary>
        public bool StopDispenseGoToHoldingPressure { get; set; }

        /// <summary>
        /// Stops the aspirate command at a certain pressure value under normal circumstances. The pump will go 
        /// to atmospheric pressure under normal circumstances to stop the fluid flow after a fixed percentage open during aspiration.
        /// This flag can disable the atmosphere go to pressure setting so the pump will stop and maintain a pressure value
        /// instead of going to atmosphere.
        /// </summary>
        public bool StopAspirateGoToHoldingPressure { get; set; }

        /// <summary>
        /// Determines if the tool should hadle impedance events and send them to the single cell detection service
        /// versus ignoring them.
        /// </summary>
        public bool UseTestClient { get; set; }
        
        /// <summary>
        /// The time value in milliseconds to capture pump pressure data.  This is used to capture pump pressure data
        /// off a command queue to measure expected versus actual values set from Holding, Aspriate, to Dispense. Defaults to 100ms.
        /// </summary>
        public int PumpPressureLoggingResolutionInMs { get; set; }
        
        /// <summary>
        /// If a tool operation is aborted, the pump will normally maintain a set holding pressure during the abort by 
        /// default. However the equilibrium can shift near the tip during a mid operation abort. In an effort to eliminate
        /// the occurrence of a reverse tip flow, the tool will detect when tip signal is in the saturated state and opt to apply
        /// atmospheric pressure instead of holding pressure. This eliminated any invertion in tip flow. There are 
        /// occassions where this can act more aggressively than behaved. Only use this mode if you understand what the
        /// outcome will be versus not.
        /// </summary>
        public bool StopIfTipSignalIsSaturated { get; set; }
        /// <summary>
        /// Detailed configuration settings relating to the dispense head client i.e. valve tool talking to the sub-tool
        /// </summary>
        public ClientConfig DispenseHeadConfig { get; set; }
        /// <summary>
        /// Pump and link settings for the TTP Ventus. Like the other properties under the CS8618
        /// suppression, this is null if the JSON omits it.
        /// </summary>
        public TTPVentusClientConfig TTPVentusConfig { get; set; }
        /// <summary>
        /// The historical cell analysis data should store object impedance events as a 
        /// response for the aspirate command. This flag exposes the data as initially added, however
        /// downstream code may alter the impedance events that are ultimiately recorded there.
        /// </summary>
        public bool DebugAlwaysReturnImpedanceEventsForAspirate { get; set; }
        /// <summary>
        /// Declared nullable, so callers must handle a config with no camera section at all.
        /// </summary>
        public CameraConfig? CameraConfig { get; set; }
    }
    #pragma warning restore CS8618
}

using System;

namespace BioAssemblyBot.Core.Calibration.Gpio
{
    /// <summary>
    /// Enumerates GPIO channels available on a custom GPIO board for Privoto
    /// </summary>
    [Serializable]
    public enum OutputAnalogEnum
    {
        #region The following channels are all dead and the client is unable to connect.


        //Trying to connect to the following channels will cause the bot to crash!
        //Do not attempt!


        /// <summary>
        /// Represents a channel that is in a unknown state.
        /// </summary>
        Unknown = -9998,

        /// <summary>
        /// Represents a channel that has no functionality.
        /// </summary>
        DeadHardwareChannelDoNotUse = -9999,


        #endregion The following channels are all dead and the client is unable to connect.
    }
}

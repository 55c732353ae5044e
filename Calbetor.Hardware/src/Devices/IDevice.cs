using Newtonsoft.Json;

namespace Calbetor.Hardware.Devices
{
    /// <summary>
    /// Define the required methods for Robotic Platform instruments.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public interface IDevice<T>
    {
        /// <summary>
        /// T is the caps type this device reports.
        /// </summary>
        T GetDeviceCaps();

        /// <summary>
        /// An instrument needs to uniquely identifiable.
        /// </summary>
        [JsonProperty]
        string Id { get; }

        /// <summary>
        /// Communication method requested by the user.
        /// </summary>
        [JsonProperty]
        string CommunicationRequested { get; }

        /// <summary>
        /// Communication method confirmed by the library.
        /// </summary>
        string CommunicationVerified { get; set; }
        
        /// <summary>
        /// Prior to communicating with instrument, Initialize is called.
        /// </summary>
        void Initialize();

        /// <summary>
        /// Shutdown is called just before program comes to an abnormal end.
        /// </summary>
        void Shutdown();

        /// <summary>
        /// Manufacturer is used to sort instruments by vendor.
        /// </summary>
        [JsonProperty]
        string Manufacturer { get; }

        /// <summary>
        /// Model is used when sorting instrument by type.
        /// </summary>
        [JsonProperty]
        string Model { get; }

        /// <summary>
        /// GetInstrumentUniqueIdentifier is used to determine difference between instruments of same model/type.
        /// </summary>
        /// <param name="communicationMethod">Use this method of communicating with device instrument to get unique identifier.</param>
        /// <param name="disconnect">Optional - once ID is returned, then immediately disconnect.</param>
        string GetDeviceIdentifier(string communicationMethod, bool disconnect = false);
    }
}

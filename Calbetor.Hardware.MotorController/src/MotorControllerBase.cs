using Calbetor.Hardware.MotorController.Caps;
using Newtonsoft.Json;

namespace Calbetor.Hardware.MotorController.Devices
{
    public abstract class MotorControllerBase
    {
        public abstract int? DeviceId { get; }

        public abstract string VendorIdentifierAddress { get; }

        public abstract string ProductIdentifierAddress { get; }

        /// <summary>
        /// Some magic string to differentiate our ids from other devices.  From the perspective of this solution, 
        /// these numbers need only uniquely represent a device within the solution.
        /// </summary>
        public string BaseUniqueIdentifier => "AS02";

        /// <summary>
        /// Id is the prefix, vendor and product addresses plus DeviceId in upper-case hex padded to
        /// two digits. For example, with vendor "0", product "1" and DeviceId 10 this gives
        /// "AS0201" + "0A" = "AS02010A". With no DeviceId it is empty.
        /// </summary>
        public string Id => DeviceId.HasValue
            ? BaseUniqueIdentifier + VendorIdentifierAddress + ProductIdentifierAddress + DeviceId.Value.ToString("X").PadLeft(2, '0') : string.Empty;

        [JsonProperty]
        public string UniqueIdentifier { get; set; } = string.Empty;


        protected MotorControllerBase(string uniqueIdentifier)
        {
            // UniqueIdentifier is set from the constructor argument and is independent of the
            // derived Id.
            UniqueIdentifier = uniqueIdentifier.ToString();
        }
    }
}

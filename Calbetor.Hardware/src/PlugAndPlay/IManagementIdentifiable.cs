/*
 * Exposes a device's vendor, product and multiple-interface identifier strings as read-only
 * properties.
 */
namespace Calbetor.Hardware.PlugAndPlay
{
    public interface IManagementIdentifiable
    {
        string VendorIdentifier { get; }
        string ProductIdentifier { get; }
        string MultipleInterfaceIdentifier { get; }
    }
}

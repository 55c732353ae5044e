using IxneMex.CloudLicense;
using Xunit;

public class CloudProtectionTests
{
    [Fact]
    public void MachineIdentifierIsStableHexForThisMachine()
    {
        var id = CloudProtection.CloudMachineIdentifier();
        Assert.Equal(id, CloudProtection.CloudMachineIdentifier());
        // AES blocks of 16 bytes, written as upper-case hex without dashes.
        Assert.Matches("^([0-9A-F]{32})+$", id);
    }
}

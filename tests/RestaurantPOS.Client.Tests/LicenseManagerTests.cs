using System.Text;
using System.Text.Json;
using RestaurantPOS.Core.Security;
using Xunit;

namespace RestaurantPOS.Client.Tests;

public class LicenseManagerTests
{
    [Fact]
    public async Task LicenceWhoseSignatureDoesNotVerifyIsRefused()
    {
        // Everything but the signature fits this machine; no key of the vendor is at hand, so the
        // signature is the one thing wrong.
        var info = new LicenseInfo
        {
            ProductCode = "restaurant",
            MachineId = HardwareIdGenerator.GetMachineId(),
            Type = LicenseType.Permanent,
            Mode = LicenseMode.ServerActivated,
            Deployment = DeploymentType.ClientServer,
            MaxTerminals = 5
        };
        var data = Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(info)));
        var forged = data + "." + Convert.ToBase64String(new byte[256]);
        var manager = new LicenseManager();

        Assert.Null(manager.ValidateLicenseContent(forged));
        Assert.False(await manager.InstallLicenseContentAsync(forged));
        Assert.Null(manager.ValidateLicenseContent(data));
    }
}

using System.Text;
using System.Text.Json;
using RestaurantPOS.Client.Helpers.Licensing;
using RestaurantPOS.Core.Security;
using RestaurantPOS.Stubs;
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

    [Fact]
    public async Task ActivationTheLicenceServerRefusesReportsItsReasonAndInstallsNoLicence()
    {
        // The licence server stand-in on this machine, where OnlineLicenseClient's variable points;
        // the licence file lives under the tests' AppData folder (TestAppData).
        await using var server = new LicenseServerStandIn();
        await server.StartAsync();
        var previous = Environment.GetEnvironmentVariable("RALDATIX_LICENSE_SERVER");
        Environment.SetEnvironmentVariable("RALDATIX_LICENSE_SERVER", server.BaseUrl);
        try
        {
            var result = await new OnlineLicenseClient(null).ActivateAsync(" ABCD-1234-EFGH ", HardwareIdGenerator.GetMachineId(), "1.0.0");

            Assert.False(result.Success);
            Assert.Null(result.LicenseContent);
            // The server's own reason (it names the key), not the client's connection failure.
            Assert.Contains("ABCD-1234-EFGH", result.Message);
            Assert.Null(new LicenseManager().GetCurrentLicense());
        }
        finally
        {
            Environment.SetEnvironmentVariable("RALDATIX_LICENSE_SERVER", previous);
        }
    }
}

namespace RestaurantPOS.Core.Security;

public enum LicenseType
{
    Trial,
    /// <summary>
    /// Permanent licences carry no trial period.
    /// </summary>
    Permanent
}

public enum DeploymentType
{
    Standalone,
    ClientServer
}

public enum LicenseMode
{
    /// <summary>Licencia ligada a la máquina.</summary>
    LegacyMachineBound = 0,
    /// <summary>Licencia activada por servidor.</summary>
    ServerActivated = 1
}

/// <summary>
/// Contenido firmado de license.lic; LicenseManager lo deserializa y lo valida.
/// </summary>
public class LicenseInfo
{
    public string ProductCode { get; set; } = string.Empty;
    public string MachineId { get; set; } = string.Empty;
    public LicenseType Type { get; set; }
    public LicenseMode Mode { get; set; }
    public DeploymentType Deployment { get; set; }
    /// <summary>Ignored for Permanent licences.</summary>
    public DateTime ExpirationDate { get; set; }
    /// <summary>Key the licence server knows the licence by; set for server-activated licences.</summary>
    public string? LicenseKey { get; set; }
    public bool AllowServerMode { get; set; }
    public bool AllowClientMode { get; set; }
    public int MaxTerminals { get; set; } = 1;
}

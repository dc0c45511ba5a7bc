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

using BranoLin.Client.Worker.Service.Db.Entities;

namespace BranoLin.Client.Worker.Service.Helpers;

public static class ActiveDirectoryEntryHelper
{
    /// <summary>
    /// Creates Entry Paths for both active and inactive user OU
    /// </summary>
    /// <param name="config">Configuration of AdProvisioning</param>
    /// <returns>Tuple with Users and Inactive Users container path</returns>
    public static (string LdapPath, string LdapInactivePath) GetLdapPathsFromConfiguration(AdProvisioningConfigurationEntity config)
    {
        // Each domain label becomes a DC component: "corp.example.com" gives
        // "DC=corp,DC=example,DC=com".
        var domainDeconstructed = string.Join(','
            , config.ConnectionSettings.Domain.Split('.').Select(x => "DC=" + x));
        var usersContainerPath =
            $"LDAP://{config.ConnectionSettings.Host}/{config.OuSettings.OuPath},{domainDeconstructed}";

        // An empty inactive OU path yields an empty string rather than a path, so callers must
        // check for it.
        var inactiveUsersContainerPath = !string.IsNullOrEmpty(config.OuSettings.InactiveOuPath) ? $"LDAP://{config.ConnectionSettings.Host}/{config.OuSettings.InactiveOuPath},{domainDeconstructed}"  : string.Empty;

        return (usersContainerPath, inactiveUsersContainerPath);
    }
}

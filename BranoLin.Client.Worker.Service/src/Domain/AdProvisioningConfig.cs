/*
 * Holds one AD provisioning setup: LDAP path, credentials, active and inactive OU names and
 * account group IDs, all required when the object is created.
 */
namespace BranoLin.Client.Worker.Service.Domain;

public class AdProvisioningConfig
{
    public required string LdapPath
    {
        get;
        set;
    }

    public required string Username
    {
        get;
        set;
    }

    public required string Password
    {
        get;
        set;
    }

    public required string OuDistinguishedName
    {
        get;
        set;
    }

    public required string OuInactiveDistinguishedName
    {
        get;
        set;
    }

    public required IEnumerable<long> AccountGroupIds
    {
        get;
        set;
    }
}

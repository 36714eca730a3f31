/*
 * Holds the string ids of the built-in clients and the custom scope names; Worker uses these same
 * constants when it registers applications, requests secrets and declares scope resources.
 */
namespace BranoLin.Client.Utils;

/// <summary>
/// Client ids of the fixed clients that the Worker registers.
/// </summary>
public static class ClientIds
{
    public const string Roundcube = "roundcube";
    public const string Imap = "imap";
    public const string Ldap = "ldap";
    public const string ShipApi = "shipapi";
    public const string Smtp = "smtp";
    public const string Pop3 = "pop3"; 
    
    public const string ShipGui = "shipgui";

    /// <summary>
    /// Builds a new array on each read, so callers can't change a shared copy.
    /// </summary>
    public static string[] All => new[]
    {
        Roundcube,
        Imap,
        Ldap,
        ShipApi,
        Smtp,
        Pop3,
        ShipGui
    };
}

public class CustomScopes
{
    public const string Mail = "mail";
    public const string Api = "api";
}

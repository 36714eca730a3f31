// Stand-in for the maker's Seafarer.Identity.Shared.Dtos: the client configuration records that
// the link client serves (AD provisioning for the worker, OIDC applications for the web app).
using System.Collections.Generic;

namespace Seafarer.Identity.Shared.Dtos;

public class AdProvisioningDto
{
    public string Name { get; set; } = "";
    public List<long> AccountGroupIds { get; set; } = new();
    public AdProvisioningOuSettingsDto OuSettingsDto { get; set; } = new();
    public AdProvisioningConnectionSettingsDto ConnectionSettingsDto { get; set; } = new();
}

public class AdProvisioningOuSettingsDto
{
    public string OuPath { get; set; } = "";
    public string? InactiveOuPath { get; set; }
    public bool MoveToInactiveOuEnabled { get; set; }
    public bool DeleteFromInactiveOuEnabled { get; set; }
    public int InactiveOuPathRetentionDays { get; set; }
}

public class AdProvisioningConnectionSettingsDto
{
    public string Host { get; set; } = "";
    public string Domain { get; set; } = "";
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
}

public class AppIntegrationBasicInfoDto
{
    public string AppName { get; set; } = "";
    public bool UserActivityAuditEnabled { get; set; }
}

public class OidcBasicInfoDto
{
    public string ClientId { get; set; } = "";
    public IEnumerable<string> SignInRedirectUrls { get; set; } = new List<string>();
    public IEnumerable<string> SignOutRedirectUrls { get; set; } = new List<string>();
    public IEnumerable<string> GrantTypes { get; set; } = new List<string>();
}

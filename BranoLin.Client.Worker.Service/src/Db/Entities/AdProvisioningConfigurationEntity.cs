using BranoLin.Client.Common.Entities;
using Seafarer.Identity.Shared.Dtos;

namespace BranoLin.Client.Worker.Service.Db.Entities;

/// <summary>
/// One AD provisioning configuration from the link client: the account groups and the OUs.
/// </summary>
public class AdProvisioningConfigurationEntity : BaseAuditableEntity
{
    public required string Name { get; set; }
    public List<long> AccountGroupIds { get; set; } = [];
    public required AdProvisioningOuSettingsDto OuSettings { get; set; }
    public required AdProvisioningConnectionSettingsDto ConnectionSettings { get; set; }
}

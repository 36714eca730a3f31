using BranoLin.Client.Common.Entities;

namespace BranoLin.Client.Worker.Service.Db.Entities;

/// <summary>
/// An account provisioned into Active Directory, as the ship API last gave it.
/// </summary>
public class AccountToBeProvisionedEntity : BaseAuditableEntity
{
    public long CsId { get; set; }
    public required string Email { get; set; }
    public string? Rank { get; set; }
    public required string Name { get; set; }
    public bool HasHire { get; set; }
    public bool IsStationary { get; set; }
    public required string ProvisioningPassword { get; set; }
    public List<long> GroupIds { get; set; } = [];
    public Dictionary<string, string> UserFields { get; set; } = [];
    public DateTimeOffset? MovedToInactiveDirectoryEntryAt { get; set; }
}

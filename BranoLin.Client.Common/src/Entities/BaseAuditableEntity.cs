namespace BranoLin.Client.Common.Entities;

/// <summary>
/// Audit fields that the save interceptor stamps: created on add, last updated on every change.
/// </summary>
public abstract class BaseAuditableEntity
{
    public Guid Id { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset LastUpdatedAt { get; set; }
    public DateTimeOffset? DeletedAt { get; set; }
}

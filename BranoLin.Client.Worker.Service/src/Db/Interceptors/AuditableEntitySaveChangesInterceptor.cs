/*
 * Stamps audit timestamps on tracked BaseAuditableEntity entries just before a save, for both
 * SaveChanges and SaveChangesAsync. Both overrides call UpdateEntities first and then continue the
 * normal save.
 */
using BranoLin.Client.Common.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace BranoLin.Client.Worker.Service.Db.Interceptors;

public class AuditableEntitySaveChangesInterceptor : SaveChangesInterceptor
{
    public override InterceptionResult<int> SavingChanges(DbContextEventData eventData, InterceptionResult<int> result)
    {
        UpdateEntities(eventData.Context);
        return base.SavingChanges(eventData, result);
    }

    public override ValueTask<InterceptionResult<int>> SavingChangesAsync(DbContextEventData eventData,
        InterceptionResult<int> result,
        CancellationToken cancellationToken = default)
    {
        UpdateEntities(eventData.Context);
        return base.SavingChangesAsync(eventData, result, cancellationToken);
    }

    /// <summary>
    /// A null context means there is nothing to stamp.
    /// </summary>
    private static void UpdateEntities(DbContext? context)
    {
        if (context == null)
        {
            return;
        }

        // One timestamp per save, so every entity written together shares the same value.
        var now = DateTimeOffset.UtcNow;
        foreach (var entry in context.ChangeTracker.Entries<BaseAuditableEntity>())
        {
            if (entry.State == EntityState.Added)
            {
                // CreatedAt is set only on insert; later saves leave it unchanged.
                entry.Entity.CreatedAt = now;
            }

            // Owned entities are tracked as separate entries, so changing only an owned value
            // leaves the owner Unchanged; this check still counts the owner as updated.
            var hasOwnedEntityReferences = entry.References.Any(r =>
                r.TargetEntry != null &&
                r.TargetEntry.Metadata.IsOwned() &&
                (r.TargetEntry.State == EntityState.Added || r.TargetEntry.State == EntityState.Modified));

            if (entry.State != EntityState.Added && entry.State != EntityState.Modified && !hasOwnedEntityReferences)
            {
                continue;
            }

            // Reached for Added or Modified entries, or when an owned reference changed, so new
            // rows get LastUpdatedAt equal to CreatedAt.
            entry.Entity.LastUpdatedAt = now;
        }
    }
}

/*
 * Part of the deprovision job that moves accounts which left a configuration to the inactive OU,
 * matching stored accounts against configuration accounts and active AD users by lowercased email,
 * then saving all move times at once.
 */
using BranoLin.Client.Worker.Service.Db.Entities;
using BranoLin.Client.Worker.Service.Services;
using Microsoft.EntityFrameworkCore;

namespace BranoLin.Client.Worker.Service.Jobs
{
    public partial class AdDeprovisionJob
    {
        /// <summary>
        /// Moves the provisioned users that are still in the active OU but no longer among the
        /// configuration's accounts to the inactive OU, and records when, which starts their
        /// retention time.
        /// </summary>
        private async Task HandleMoveAccountsToInactiveOuEntryAsync(AdProvisioningConfigurationEntity config,
            ActiveDirectoryService adService, Access.Client.Shared.AccountDto[] configAccounts, List<string> activeAdUsers)
        {
            // Lowercased so case is ignored; activeAdUsers is checked as given, so only its
            // lowercase entries can match.
            var configEmails = configAccounts.Select(a => a.Email.ToLower()).ToHashSet();
            // Loads every stored account, not just this configuration's, and filters in memory.
            var leavers = (await _context.AccountToBeProvisionedEntities.ToListAsync())
                .Where(a => activeAdUsers.Contains(a.Email.ToLower()) && !configEmails.Contains(a.Email.ToLower()))
                .ToList();

            int moved = 0;
            foreach (var account in leavers)
            {
                try
                {
                    // If this throws, the timestamp below stays unset and the account is not
                    // counted.
                    adService.MoveUserToInactiveOu(account.Email.ToLower());
                    account.MovedToInactiveDirectoryEntryAt = DateTimeOffset.UtcNow;
                    moved++;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to move AD user with email: {Email} to the inactive OU", account.Email);
                }
            }

            // One save persists the move times of all successful moves.
            await _context.SaveChangesAsync();
            _logger.LogInformation("{Count} users moved to the inactive OU for ConfigId: {ConfigId}.", moved, config.Id);
        }
    }
}

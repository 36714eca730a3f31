/*
 * Removes or retires directory users for each stored AD configuration. Execute loads every
 * configuration and fetches the full account list once, then runs each configuration in turn. A
 * configuration is skipped entirely unless moving to the inactive OU is enabled. For each enabled
 * configuration, inactive-OU users past their retention period are deleted first (when deletion is
 * enabled), and then the move step runs. Both lists of directory users are read and lowercased
 * before either step, so users moved in this run cannot be deleted until a later run.
 */
using Access.Client.Shared.Account;
using BranoLin.Client.Worker.Service.Db;
using BranoLin.Client.Worker.Service.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Quartz;
using Serilog.Context;
using BranoLin.Client.Worker.Service.Db.Entities;

namespace BranoLin.Client.Worker.Service.Jobs
{
    [PersistJobDataAfterExecution]
    public partial class AdDeprovisionJob(
        AccountClient _accountClient,
        BranoLinProvisioningContext _context,
        ILogger<AdDeprovisionJob> _logger) : IJob
    {
        public async Task Execute(IJobExecutionContext context)
        {
            // Every log event written inside this block, including those from the helper methods,
            // carries the Job property.
            using (LogContext.PushProperty("Job", "AdDeprovisioning"))
            {
                var configs = await _context.AdProvisioningConfigurations.ToListAsync();
                if (configs.Count == 0)
                {
                    _logger.LogInformation("No configurations available. Skip AD deprovisioning");
                    return;
                }

                // One account fetch serves all configurations, and each configuration filters it
                // by its own group IDs.
                var allAccounts = await _accountClient.ListAccountsAsync(new());
                foreach (var config in configs)
                {
                    await ProcessDeprovisioningForConfigurationAsync(config, allAccounts.AccountDtos);
                }
            }
        }

        private async Task ProcessDeprovisioningForConfigurationAsync(AdProvisioningConfigurationEntity config,
        IEnumerable<Access.Client.Shared.AccountDto> allAccounts)
        {
            _logger.LogInformation("Starting AD Deprovisioning for ConfigId: {ConfigId}.", config.Id);

            // Deletion depends on this flag too: with moving disabled, retention deletion never
            // runs, even if DeleteFromInactiveOuEnabled is set.
            if (!config.OuSettings.MoveToInactiveOuEnabled)
            {
                _logger.LogInformation("MoveToInactiveOuEnabled is disabled. Skip AD Deprovisioning for ConfigId: {ConfigId}.", config.Id);
                return;
            }

            using ActiveDirectoryService adService = new(config, _logger);
            // An account belongs to this configuration if it shares at least one group ID with it.
            var configAccounts = allAccounts.Where(a => a.GroupIds.Intersect(config.AccountGroupIds).Any()).ToArray();
            // Names are lowercased so that later Contains checks against lowercased emails ignore
            // case.
            var activeAdUsers = adService.ListUsers(listFromInactiveEntry: false).Select(x => x.ToLower()).ToList();
            var inactiveOuUsers = adService.ListUsers(listFromInactiveEntry: true).Select(x => x.ToLower()).ToList();

            if (config.OuSettings.DeleteFromInactiveOuEnabled)
            {
                await HandleInactiveOuEntryUserRetentionAsync(config, adService, inactiveOuUsers);
            }

            await HandleMoveAccountsToInactiveOuEntryAsync(config, adService, configAccounts, activeAdUsers);
        }

        private async Task HandleInactiveOuEntryUserRetentionAsync(AdProvisioningConfigurationEntity config,
            ActiveDirectoryService adService, List<string> inactiveAdUsers)
        {
            // Math.Abs makes the sign irrelevant: 30 or -30 retention days both give a cutoff 30
            // days before now.
            DateTime cutoffDate = DateTime.UtcNow
                .AddDays(-Math.Abs(config.OuSettings.InactiveOuPathRetentionDays));

            var provisionedAccounts = await _context.AccountToBeProvisionedEntities.ToListAsync();
            // Rows with no MovedToInactiveDirectoryEntryAt fail the comparison and are never
            // deleted. Rows whose user is no longer in the inactive OU are skipped as well. The
            // filtering runs in memory over every loaded row.
            var entries = provisionedAccounts
                .Where(x => x.MovedToInactiveDirectoryEntryAt < cutoffDate) // Has passed the retention time
                .Where(x => inactiveAdUsers.Contains(x.Email.ToLower())) // Exists in AD
                .Select(x => x.Email.ToLower()).ToList();
            await DeleteAccountsAsync(config, adService, entries, deleteFromInactiveEntry: true);
        }

        private async Task DeleteAccountsAsync(AdProvisioningConfigurationEntity config, ActiveDirectoryService adService,
           List<string> toDelete, bool deleteFromInactiveEntry = false)
        {
            List<string> successfullyDeletedUsers = [];
            _logger.LogInformation("Number of users {Count} marked for deletion from AD for ConfigId: {ConfigId}.", toDelete.Count, config.Id);
            foreach (var item in toDelete)
            {
                // A failed delete is logged and skipped, so its database row stays and the user is
                // tried again on the next run.
                try
                {
                    adService.DeleteUser(item, deleteFromInactiveEntry);
                    successfullyDeletedUsers.Add(item);
                } catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to delete AD user with email: {Email}", item);
                }
            }

            if (successfullyDeletedUsers.Count > 0)
            {
                // Only the rows of users whose directory delete succeeded are removed; the list holds
                // lowercased values, so the stored Email is lowercased to match.
                await _context.AccountToBeProvisionedEntities
                    .Where(x => successfullyDeletedUsers.Contains(x.Email.ToLower()))
                    .ExecuteDeleteAsync();
            }
            _logger.LogInformation("{Count} users deleted for ConfigId: {ConfigId}.", successfullyDeletedUsers.Count, config.Id);
        }
    }
}

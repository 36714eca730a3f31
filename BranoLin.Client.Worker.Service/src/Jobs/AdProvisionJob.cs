/*
 * Creates or updates directory users for every stored AD configuration and records each
 * provisioned account in the local database. Execute gathers the distinct group IDs of all
 * configurations, fetches account details for them in one call, then handles each configuration in
 * turn. For each account in a configuration's groups, the encrypted provisioning password is
 * decrypted, the directory user is upserted, and the matching row is inserted or updated and saved
 * at once. Failures are caught per account, so one bad account does not stop the others or the
 * remaining configurations.
 */
using Access.Client.Shared;
using Access.Client.Shared.Account;
using LanvoTec.Services.DigitalPlaformClient;
using LanvoTec.Services.DigitalPlaformClient.Dto;
using BranoLin.Client.Worker.Service.Db;
using BranoLin.Client.Worker.Service.Db.Entities;
using BranoLin.Client.Worker.Service.Domain;
using BranoLin.Client.Worker.Service.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Quartz;
using Serilog.Context;
using System.Runtime.CompilerServices;

namespace BranoLin.Client.Worker.Service.Jobs
{
    [PersistJobDataAfterExecution]
    public class AdProvisionJob(
        AccountClient _accountClient,
        ILanvoTecClientService _lanvoTecClientService,
        BranoLinProvisioningContext _context,
        ILogger<AdProvisionJob> _logger) : IJob
    {
        public async Task Execute(IJobExecutionContext context)
        {
            using (LogContext.PushProperty("Job", "AdProvisioning"))
            {
                var configs = await _context.AdProvisioningConfigurations.ToListAsync();
                if (configs.Count == 0)
                {
                    _logger.LogInformation("No configurations available. Skip AD provisioning");
                    return;
                }

                var groupIds = configs.SelectMany(x => x.AccountGroupIds).Distinct();
                // Requesting only the union of configured groups limits the fetch to accounts that
                // some configuration can use; each configuration filters the result again.
                var accounts = await _accountClient.ListAccountDetailsAsync(new ListAccountDetailsRequest { GroupIds = { groupIds } });
                foreach (var config in configs)
                {
                    await ProcessProvisioningForConfigurationAsync(config, accounts.AccountDtos, context.CancellationToken);
                    // This is logged after each configuration even when some of its accounts
                    // failed, because those failures are caught inside the loop.
                    _logger.LogInformation(
                        "Successfully populated AD with Host: {Host}, DN {DN} and OU {OU}",
                        config.ConnectionSettings.Host, config.ConnectionSettings.Domain, config.OuSettings.OuPath);
                }
            }
        }

        private async Task ProcessProvisioningForConfigurationAsync(AdProvisioningConfigurationEntity config,
        IEnumerable<AccountDetails> allAccounts, CancellationToken cancellationToken)
        {
            _logger.LogInformation("Starting AD Provisioning for ConfigId: {ConfigId}.", config.Id);
            using ActiveDirectoryService adProvisioningService = new(config, _logger);
            // An account that is in the groups of several configurations is provisioned once for
            // each matching configuration.
            var configAccounts = allAccounts.Where(a => a.GroupIds.Intersect(config.AccountGroupIds).Any()).ToArray();
            foreach (var account in configAccounts)
            {
                try
                {
                    // Stationary accounts are skipped as well, although the message only mentions
                    // the hire.
                    if (account.IsStationary || !account.HasHire)
                    {
                        _logger.LogInformation("Account with email: {Email} can not be provisioned yet since it does not have a hire", account.Email);
                        continue; // Doesn't have a hire yet. Allow provisioning after hire is assigned
                    }

                    string password = await DecryptAccountProvisioningPassword(account.ProvisioningPassword, cancellationToken);

                    // The directory is written before the database, so a failed save leaves the
                    // user in AD without a matching row; the next run upserts both again.
                    adProvisioningService.UpsertUser(new AccountUserFieldDto
                    {
                        Id = account.Id,
                        Email = account.Email,
                        Name = account.Name,
                        Rank = account.Rank ?? "",
                        Password = password,
                        UserFields = account.UserFields.ToDictionary()
                    });
                    // The row is found by exact Email, so the update branch never changes the
                    // Email on an existing row.
                    var accountEntity = await _context.AccountToBeProvisionedEntities.FirstOrDefaultAsync(x => x.Email == account.Email);

                    if (accountEntity is null)
                    {
                        await _context.AccountToBeProvisionedEntities.AddAsync(GetAccountEntityFromAccountDetails(account));
                    }
                    else
                    {
                        // Fields are copied onto the tracked entity rather than replacing it,
                        // which keeps Id, CreatedAt and MovedToInactiveDirectoryEntryAt as they
                        // were.
                        var updated = GetAccountEntityFromAccountDetails(account);
                        accountEntity.CsId = updated.CsId;
                        accountEntity.Rank = updated.Rank;
                        accountEntity.Name = updated.Name;
                        accountEntity.HasHire = updated.HasHire;
                        accountEntity.IsStationary = updated.IsStationary;
                        accountEntity.ProvisioningPassword = updated.ProvisioningPassword;
                        accountEntity.GroupIds = updated.GroupIds;
                        accountEntity.UserFields = updated.UserFields;
                    }
                    await _context.SaveChangesAsync();  // Make sure a log of updated is kept
                }
                catch (Exception ex)
                {
                    // An entity that failed to save is dropped, so later saves in this loop do not
                    // retry it.
                    _context.ChangeTracker.Clear();
                    _logger.LogWarning(ex, "Failed to provision account with email: {Email}", account.Email);
                }
            }
        }

        /// <summary>
        /// Wraps the stored value in an EncryptedMessageDto and returns the decrypted Message. The
        /// plain text only goes to the directory, while the row keeps the encrypted value.
        /// </summary>
        private async Task<string> DecryptAccountProvisioningPassword(string provisioningPassword, CancellationToken cancellationToken)
        {
            var result = await _lanvoTecClientService.DecryptMessage(new EncryptedMessageDto(provisioningPassword),
               cancellationToken);
            return result.Message;
        }

        /// <summary>
        /// GroupIds and UserFields are copied into new collections, so the entity does not share
        /// them with the incoming account details.
        /// </summary>
        private static AccountToBeProvisionedEntity GetAccountEntityFromAccountDetails(AccountDetails request)
            => new()
            {
                CsId = request.Id,
                Email = request.Email,
                Rank = request.Rank,
                Name = request.Name,
                HasHire = request.HasHire,
                IsStationary = request.IsStationary,
                ProvisioningPassword = request.ProvisioningPassword,
                GroupIds = [.. request.GroupIds],
                UserFields = request.UserFields.ToDictionary()
            };
    }
}

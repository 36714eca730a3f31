/*
 * Mirrors remote configurations into the local database. It fetches every configuration, keeps
 * those with an AD provisioning part, inserts or updates a local row per Id, and then deletes
 * local rows whose Id was not fetched. Any failure is logged and rethrown.
 */
using BranoLin.Client.Common.Services;
using BranoLin.Client.Worker.Service.Db;
using BranoLin.Client.Worker.Service.Db.Entities;
using Microsoft.EntityFrameworkCore;
using Quartz;

namespace BranoLin.Client.Worker.Service.Jobs;

/// <summary>
/// Quartz stores changes to this job's JobDataMap after each run, so values written there carry
/// over to the next run.
/// </summary>
[PersistJobDataAfterExecution]
public class GetConfigJob : IJob
{
    private IConfigurationService configurationService;
    private ILogger<GetConfigJob> logger;
    private BranoLinProvisioningContext provisioningContext;

    public GetConfigJob(IConfigurationService _configurationService, ILogger<GetConfigJob> _logger,
        BranoLinProvisioningContext _branoLinProvisioningContext)
    {
        configurationService = _configurationService;
        logger = _logger;
        provisioningContext = _branoLinProvisioningContext;
    }

    public async Task Execute(IJobExecutionContext context)
    {
        try
        {
            logger.LogInformation("Getting configurations");
            var configs = await configurationService.GetConfiguration(context.CancellationToken);

            // Entries without an AD provisioning part are treated as absent, so any stored row
            // with their Id is deleted below.
            var adProvisioningConfigs = configs.Where(x => x.AdProvisioningConfiguration is not null);

            // This set drives the deletion step; if nothing qualifies it is empty and every stored
            // configuration is removed.
            var configIds = adProvisioningConfigs.Select(cfg => cfg.Id).ToHashSet() ?? [];

            if (!adProvisioningConfigs.Any())
            {
                logger.LogInformation("No configurations available");
            }
            else
            {
                logger.LogInformation(
                    "Retrieved {ConfigurationCount} configurations with name(s): {ConfigurationNames}",
                    adProvisioningConfigs.Count(),
                    string.Join(", ", adProvisioningConfigs.Select(cfg => cfg.AdProvisioningConfiguration!.AdProvisioningDto.Name))
                );

                foreach (var cfg in adProvisioningConfigs)
                {
                    // The returned entity is tracked, so the property assignments in the else
                    // branch are written by SaveChangesAsync.
                    var cfgToUpdate = await provisioningContext.AdProvisioningConfigurations.FirstOrDefaultAsync(
                        c => c.Id == cfg.Id,
                        context.CancellationToken);

                    var cfgFromConfigService = cfg.AdProvisioningConfiguration!;

                    if (cfgToUpdate == null)
                    {
                        await provisioningContext.AdProvisioningConfigurations.AddAsync(new AdProvisioningConfigurationEntity
                        {
                            Id = cfg.Id,
                            Name = cfgFromConfigService.AdProvisioningDto.Name,
                            AccountGroupIds = cfgFromConfigService.AdProvisioningDto.AccountGroupIds,
                            OuSettings = cfgFromConfigService.AdProvisioningDto.OuSettingsDto,
                            ConnectionSettings = cfgFromConfigService.AdProvisioningDto.ConnectionSettingsDto
                        },
                            context.CancellationToken
                        );

                        logger.LogInformation("Added new configuration: {ConfigName}",
                            cfg.AdProvisioningConfiguration.AdProvisioningDto.Name);
                    }
                    else
                    {
                        // All four fields are overwritten from the service, so local edits to
                        // these rows do not survive a run.
                        cfgToUpdate.Name = cfgFromConfigService.AdProvisioningDto.Name;
                        cfgToUpdate.AccountGroupIds = cfgFromConfigService.AdProvisioningDto.AccountGroupIds;
                        cfgToUpdate.OuSettings = cfgFromConfigService.AdProvisioningDto.OuSettingsDto;
                        cfgToUpdate.ConnectionSettings = cfgFromConfigService.AdProvisioningDto.ConnectionSettingsDto;

                        logger.LogInformation("Updated configuration: {ConfigName}",
                            cfg.AdProvisioningConfiguration.AdProvisioningDto.Name);
                    }

                    // Saving inside the loop commits each configuration before the next one is
                    // looked up.
                    await provisioningContext.SaveChangesAsync();
                }
            }

            var configsInDb = provisioningContext.Set<AdProvisioningConfigurationEntity>();

            // Example: fetched Ids {1, 3} and stored Ids {1, 2, 3} select only row 2 for removal.
            var configsToDelete = await configsInDb.Where(dbConfig => !configIds.Contains(dbConfig.Id))
                .ToListAsync(context.CancellationToken);

            if (configsToDelete.Count != 0)
            {
                provisioningContext.RemoveRange(configsToDelete);
                await provisioningContext.SaveChangesAsync(context.CancellationToken);

                logger.LogInformation("Deleted configurations: {ConfigNames}", string.Join(", ", configsToDelete.Select(c => c.Name)));
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "An error occurred while executing GetConfigJob");
            // Rethrowing lets Quartz report the run as failed to its job listeners instead of
            // treating it as a success.
            throw;
        }
    }
}

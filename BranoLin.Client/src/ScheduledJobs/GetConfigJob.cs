/*
 * Quartz job that mirrors externally supplied client configurations into the OpenIddict
 * application store. It fetches the configurations, keeps those with an ApplicationConfiguration,
 * and turns each into a descriptor via CreateClient. It then creates or updates the stored
 * application whose Id equals the configuration's Id. Afterwards each stored application flagged
 * UserCreated whose Id was not fetched is deleted along with its user activities. Errors are
 * logged and rethrown, so one bad configuration stops the rest of that run, including the cleanup.
 */
using BranoLin.Client.Common.Services;
using BranoLin.Client.Data;
using BranoLin.Client.Domain;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using OpenIddict.Abstractions;
using OpenIddict.Core;
using Quartz;

namespace BranoLin.Client.ScheduledJobs;

public class GetConfigJob : IJob
{
    private readonly IConfigurationService _configurationService;
    private readonly ILogger<GetConfigJob> _logger;
    private readonly OpenIddictApplicationManager<AccessApplication> _openIddictApplicationManager;
    private readonly ApplicationDbContext _applicationDbContext;

    public GetConfigJob (
        IConfigurationService _configurationService, 
        ILogger<GetConfigJob> _logger, 
        OpenIddictApplicationManager<AccessApplication> _openIddictApplicationManager,
        ApplicationDbContext _applicationDbContext
        )
    {
        this._configurationService = _configurationService;
        this._logger = _logger;
        this._openIddictApplicationManager = _openIddictApplicationManager;
        this._applicationDbContext = _applicationDbContext;
    }

    public async Task Execute(IJobExecutionContext context)
    {
        try
        {
            _logger.LogInformation("Getting configurations");
            
            var retrievedConfigs = await _configurationService.GetConfiguration(context.CancellationToken);
            // Configurations without an ApplicationConfiguration are skipped here, and their Ids
            // are then absent from configIds, so a matching stored application counts as stale
            // below.
            var configs = retrievedConfigs.Where(x => x.ApplicationConfiguration != null);
            
            // Example: if no configurations are returned, configIds is empty and every
            // user-created application is removed in the cleanup below.
            var configIds = configs.Select(cfg => cfg.Id)?.ToHashSet() ?? new HashSet<Guid>();
            
            if (!configs.Any())
            {
                _logger.LogInformation("No configurations available");
            }
            else
            {
                _logger.LogInformation("Retrieved {ConfigurationCount} configurations with name(s): {ConfigurationNames}", configs.Count(), string.Join(", ", configs.Select(cfg => cfg.ApplicationConfiguration.AppIntegrationBasicInfoDto.AppName)));
                
                foreach (var cfg in configs)
                {
                    // Create corresponding client for configuration
                    var config = CreateClient(cfg);

                    // Stored applications are looked up by the configuration Id, not by the
                    // OpenIddict client id.
                    var dbConfig = await _openIddictApplicationManager.FindByIdAsync(cfg.Id.ToString());
                    if (dbConfig == null)
                    {
                        dbConfig = new AccessApplication();
                        await _openIddictApplicationManager.PopulateAsync(dbConfig, config);
                        // Assigned after PopulateAsync so that later runs find this application by
                        // the configuration Id.
                        dbConfig.Id = cfg.Id;
                        // UserCreated marks the application as managed by this job, which makes it
                        // eligible for the stale-application cleanup.
                        dbConfig.UserCreated = true;
                        // A configuration without a client secret yields a public client; one with
                        // a secret yields a confidential client.
                        dbConfig.ClientType = config.ClientSecret == null ? OpenIddictConstants.ClientTypes.Public : OpenIddictConstants.ClientTypes.Confidential;
						dbConfig.UserActivityAuditEnabled = cfg.ApplicationConfiguration.AppIntegrationBasicInfoDto.UserActivityAuditEnabled;
                        
                        // The entity is first inserted and saved through the DbContext;
                        // UpdateAsync then applies the configuration's client secret through the
                        // manager.
                        await _applicationDbContext.AddAsync(dbConfig);
                        await _applicationDbContext.SaveChangesAsync();
                        
                        await _openIddictApplicationManager.UpdateAsync(dbConfig, config.ClientSecret);
                    }
                    else
                    {    
                        // always reset the client type, in case public clients suddenly have a secret
                        await _openIddictApplicationManager.PopulateAsync(dbConfig, config);
                        
                        dbConfig.ClientType = config.ClientSecret == null ? OpenIddictConstants.ClientTypes.Public : OpenIddictConstants.ClientTypes.Confidential;
                        // Also set on updates, so an application that matched by Id but was not
                        // yet flagged becomes subject to the cleanup.
                        dbConfig.UserCreated = true;
						dbConfig.UserActivityAuditEnabled = cfg.ApplicationConfiguration.AppIntegrationBasicInfoDto.UserActivityAuditEnabled;
                        
                        await _openIddictApplicationManager.UpdateAsync(dbConfig, config.ClientSecret);
                    }
                }
            }

            // Delete non-existing (stale) applications from storage
            var userCreatedApplications = _applicationDbContext.Set<AccessApplication>()
                .Where(x => x.UserCreated)
                .ToList();

            // Filtered in memory against the Ids of the configurations kept above.
            var staleApplications = userCreatedApplications.Where(dbConfig => configIds.Contains(dbConfig.Id) == false);
                
            // Each stale application gets two steps in order: its user activities are removed and
            // saved first, then the manager deletes the application.
            foreach (var config in staleApplications)
            {
                // Need to delete associated user activities, if not delete fails in database constraint
                var userActivities = await _applicationDbContext.UserActivities
                    .Where(x => x.Application.Id == config.Id).ToArrayAsync();
                _applicationDbContext.UserActivities.RemoveRange(userActivities);
                await _applicationDbContext.SaveChangesAsync();
                
                await _openIddictApplicationManager.DeleteAsync(config);
                _logger.LogInformation("Deleted configuration with name {ConfigurationName} ", config.DisplayName);
            }
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "An error occurred while executing GetConfigJob");
            // Rethrown after logging so the scheduler records the run as failed, unlike the user
            // activity jobs, which only log.
            throw;
        }
    }

    /// <summary>
    /// Builds an OpenIddict descriptor from one configuration: a fixed base of endpoint, code
    /// response type and scope permissions, required PKCE and implicit consent, plus the configured
    /// redirect URIs and grant-type permissions. It assumes cfg and its ApplicationConfiguration
    /// are non-null, which holds for the configurations filtered in Execute.
    /// </summary>
    private static OpenIddictApplicationDescriptor CreateClient(AccessClientConfig? cfg)
    {
        var descriptor = new OpenIddictApplicationDescriptor
        {
            ClientId = cfg!.ApplicationConfiguration!.OidcBasicInfoDto.ClientId.ToString(),
            ClientSecret = cfg.ApplicationConfiguration.ClientSecret, // Null value allows public clients
            ConsentType = OpenIddictConstants.ConsentTypes.Implicit,
            DisplayName = cfg.ApplicationConfiguration.AppIntegrationBasicInfoDto.AppName,
            Permissions = // Note: base set of permissions should not be changed
            {
                OpenIddictConstants.Permissions.Endpoints.Authorization,
                OpenIddictConstants.Permissions.Endpoints.EndSession,
                OpenIddictConstants.Permissions.Endpoints.Token,
                OpenIddictConstants.Permissions.Endpoints.Introspection,
                OpenIddictConstants.Permissions.Endpoints.Revocation,
                OpenIddictConstants.Permissions.ResponseTypes.Code,
                OpenIddictConstants.Permissions.Scopes.Email,
                OpenIddictConstants.Permissions.Scopes.Profile,
                OpenIddictConstants.Permissions.Scopes.Roles,
            },
            Requirements =
            {
                OpenIddictConstants.Requirements.Features.ProofKeyForCodeExchange,
            },
        };

        // Each URL must be an absolute URI; new Uri throws on a malformed or relative string,
        // which aborts the whole job run.
        foreach (var url in cfg.ApplicationConfiguration.OidcBasicInfoDto.SignInRedirectUrls)
        {
            descriptor.RedirectUris.Add(new Uri(url));
        }

        foreach (var url in cfg.ApplicationConfiguration.OidcBasicInfoDto.SignOutRedirectUrls)
        {
            descriptor.PostLogoutRedirectUris.Add(new Uri(url));
        }

        // Only the password and authorization_code grant types map to permissions; any other value
        // throws NotSupportedException. Example: a configuration listing client_credentials stops
        // the run before later configurations and the stale cleanup.
        foreach (var grantType in cfg.ApplicationConfiguration.OidcBasicInfoDto.GrantTypes)
        {
            descriptor.Permissions.Add(grantType switch
            {
                OpenIddictConstants.GrantTypes.Password => OpenIddictConstants.Permissions.GrantTypes.Password,
                OpenIddictConstants.GrantTypes.AuthorizationCode => OpenIddictConstants.Permissions.GrantTypes.AuthorizationCode,
                _ => throw new NotSupportedException($"Unsupported grant type: {grantType}")
            });
        }

        return descriptor;
    }
}

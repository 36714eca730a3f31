/*
 * Loads access client settings from the platform client by reading one named config as a
 * Guid-keyed dictionary and returning its values. Any failure is logged with its message and
 * rethrown, so callers still handle it. The records below model each entry: an application section
 * with integration and OIDC details plus an optional client secret, and an optional AD
 * provisioning section.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using LanvoTec.Services.DigitalPlaformClient;
using Microsoft.Extensions.Logging;
using Seafarer.Identity.Shared.Dtos;

namespace BranoLin.Client.Common.Services;

/// <summary>
/// Fetches access client settings from the lanvotec under one fixed config name.
/// </summary>
public class ConfigurationService : IConfigurationService
{
    private readonly ILanvoTecClientService _lanvoTecClientService;
    private readonly ILogger<IConfigurationService> _logger;

    public ConfigurationService(ILanvoTecClientService _lanvoTecClientService, ILogger<IConfigurationService> _logger)
    {
        this._lanvoTecClientService = _lanvoTecClientService;
        this._logger = _logger;
    }

    public async Task<IEnumerable<AccessClientConfig>> GetConfiguration(CancellationToken cancellationToken)
    {
        try
        {
            var accessClientConfigsOriginRecords = await _lanvoTecClientService
                .GetConfigs<Dictionary<Guid, AccessClientConfig>>("GarratoSeafarerOnPrem");

            // Only the dictionary's values are handed back, so each record's identity must come
            // from its own Id property.
            return accessClientConfigsOriginRecords.Values;
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "An error occurred while parsing configuration from server; Error message {ErrorMessage}", exception.Message);
            // A bare throw rethrows the same exception with its original stack trace once it has
            // been logged.
            throw;
        }
    }
}

/// <summary>
/// Being a record, it compares by value across Id and both sections.
/// </summary>
public record AccessClientConfig
{
    public Guid Id { get; set; }
    
    public ApplicationConfiguration? ApplicationConfiguration { get; set; }

    /// <summary>
    /// Null when the platform record carries no AD provisioning settings.
    /// </summary>
    public AdProvisioningConfiguration? AdProvisioningConfiguration { get; set; }
}

public record AdProvisioningConfiguration
{
    /// <summary>
    /// The required modifier forces every object initializer to set this property.
    /// </summary>
    public required AdProvisioningDto AdProvisioningDto { get; set; }
}

public record ApplicationConfiguration
{
    /// <summary>
    /// Both DTOs are required, so an initializer must set them together.
    /// </summary>
    public required AppIntegrationBasicInfoDto AppIntegrationBasicInfoDto { get; set; }

    public required OidcBasicInfoDto OidcBasicInfoDto { get; set; }

    public string? ClientSecret { get; set; }
}

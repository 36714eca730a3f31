/*
 * Declares the contract for asynchronously fetching access client configuration records, given a
 * cancellation token.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Seafarer.Identity.Shared.Dtos;

namespace BranoLin.Client.Common.Services;

public interface IConfigurationService
{
    Task<IEnumerable<AccessClientConfig>> GetConfiguration(CancellationToken cancellationToken);
}

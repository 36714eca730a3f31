/*
 * Registers the local de-dup store and the blob transfer services on the shared ServerConfig once
 * the host is running. The de-dup store is bound first. The transfer config then needs the
 * platform server address, which is fetched through an endless retry. From that address and the
 * local port it builds two WebSocket connections: one back to this process's own de-dup store, and
 * one to the remote transfer endpoint. Tokens for the remote side come from a fresh client service
 * scope on each call.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LanvoTec.Services.DigitalPlaformClient;
using static BlobTransfer.DeDupStore.Config;
using Garrato.CsUtils.Drapi;
using Garrato.CsUtils.Drapi.Ws;
using Garrato.CsUtils.Logging;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Polly;
using Polly.Retry;
using BlobTransfer.DeDupStore;
using BlobTransfer;
using Serilog;
using Microsoft.Extensions.DependencyInjection;

namespace LanvoTec.BlobService.Client.HostedServices
{
    /// <summary>
    /// Hosted service whose only job is the one-time setup pass in ExecuteAsync; it finishes once
    /// the bindings are added or setup fails.
    /// </summary>
    public class ConfigureBlobService : BackgroundService
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly IConfiguration _configuration;
        private readonly ILogger<ConfigureBlobService> _logger;

        private readonly ApplicationOptions _applicationOptions;
        /// <summary>
        /// Shared by all server-address lookups; it retries on any exception with no attempt limit.
        /// </summary>
        private readonly AsyncRetryPolicy _retryPolicy;

        public ConfigureBlobService(IServiceProvider serviceProvider, IConfiguration configuration,
            IOptions<ApplicationOptions> applicationOptions,
            ILogger<ConfigureBlobService> logger)
        {
            _serviceProvider = serviceProvider;
            _configuration = configuration;
            _logger = logger;
            _applicationOptions = applicationOptions.Value;

            // Wait grows by one second per attempt up to a cap: attempt 1 waits 1 s, attempt 3
            // waits 3 s, and attempt 11 and later wait 10 s each.
            _retryPolicy = Policy.Handle<Exception>().WaitAndRetryForeverAsync(counter =>
                    {
                        var waitSeconds = counter > 10 ? 10 : counter;
                        return TimeSpan.FromSeconds(waitSeconds);
                    },
                    (exception, timespan) =>
                    {
                        _logger.LogDebug(exception,
                            $"Error: {exception.Message} when trying to communicate with LanvoTec.Client. Sleeping {timespan.TotalSeconds} seconds before retrying.");
                    });
        }

        protected override async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            // ExecuteAsync runs synchronously until its first await, so yielding here lets host
            // startup continue while the slow setup below runs.
            await Task.Yield();

            // Any failure is logged and the service ends without stopping the host. Cancelling the
            // retry wait surfaces here as an exception too.
            try
            {
                _logger.LogInformation("Configuring blob transfer client");
                // Stuff going to normal console or file logging (as configured)
                await ALogBroker.RegisterAsync(Log.Logger);
                // The same singleton the Startup middleware checks with IsConfiguredPath, so
                // WebSocket requests fall through to the rest of the pipeline until the paths are
                // added below.
                var serverConfig = _serviceProvider.GetRequiredService<ServerConfig>();

                // Called before the transfer setup, so the local store is usable even while the
                // server address is still being retried.
                AddDeDupStoreServices(serverConfig);
                await AddBlobTransferServices(serverConfig, cancellationToken);

                _logger.LogInformation("Finished configuring blob transfer client");
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Failed to configure blob service client.");
            }
        }

        private async Task<SyncServerConfig> GetBlobTransferConfig(CancellationToken cancellationToken)
        {
            // This scope is disposed when the method returns, so it is used only for the address
            // lookup.
            using var scope = _serviceProvider.CreateScope();
            var clientService = scope.ServiceProvider.GetRequiredService<ILanvoTecClientService>();
            // Only the server address is retried, until it answers or the host stops; token fetches
            // later are not wrapped in the policy.
            var blobServerUrl = await _retryPolicy.ExecuteAsync(async _ => await clientService.GetServerUrl(), cancellationToken);

            var remoteUri = blobServerUrl.Scheme == "https"
                ? new Uri(
                    $"wss://{blobServerUrl.Host}:{blobServerUrl.Port}/ws/dp-blobtransferws-public-api/BlobTransferDrapi")
                : new Uri(
                    $"ws://{blobServerUrl.Host}:{blobServerUrl.Port}/ws/dp-blobtransferws-public-api/BlobTransferDrapi");

            var portString = _configuration.GetValue<string>("Urls")?.Split(':')?.LastOrDefault();
            if (!int.TryParse(portString, out var tcpPort))
            {
                // Used when Urls is missing or its last segment is not a plain number.
                tcpPort = 5003;
            }

            // Called later by the transfer library, after the outer scope is gone, so it opens its
            // own scope on every call; forceRefresh is passed straight to GetToken.
            async Task<string> FetchToken(bool forceRefresh = false)
            {
                using var scope = _serviceProvider.CreateScope();
                var clientService = scope.ServiceProvider.GetRequiredService<ILanvoTecClientService>();
                var token = await clientService.GetToken(forceRefresh).ConfigureAwait(false);
                return token;
            }


            return new SyncServerConfig
            {
                targetPath = _applicationOptions.BlobTransferUrl,
                tcpPort = tcpPort,
                // Connection string for the local de-dup store
                ddConnection = $"ws://localhost:{tcpPort}{_applicationOptions.DeDupStoreUrl}",
                // Function returning a HTTP bearer token for accessing the de-dup store
                ddTokenFunc = null,
                // Connection string for the remote sync store
                remoteConnection = remoteUri.ToString(),
                remoteTokenFunc = FetchToken,
                // The max number of concurrent fetchers
                maxNumFetchers = 3,
                // The max number of concurrent senders
                maxNumSenders = 3,
                cancellationToken = default,
                // The id of the blob store
                blobStoreId = ""
            };
        }

        /// <summary>
        /// Binds the sync and remote interfaces on the same targetPath; the remote one gets only
        /// the de-dup store connection.
        /// </summary>
        private async Task AddBlobTransferServices(ServerConfig serverConfig, CancellationToken cancellationToken)
        {
            var blobTransferConfig = await GetBlobTransferConfig(cancellationToken);

            if (blobTransferConfig is null) return;
            BindInterface(
                serverConfig,
                Ralneren.BlobTransfer.SyncSkeleton_V0.GetStaticInfo(), SyncImpl_V0.Factory,
                blobTransferConfig.targetPath, blobTransferConfig);
            // Remote
            BindInterface(
                serverConfig,
                Ralneren.BlobTransfer.RemoteSkeleton_V0.GetStaticInfo(), RemoteImpl_V0.Factory,
                blobTransferConfig.targetPath,
                new RemoteConfig {ddConnection = blobTransferConfig.ddConnection});
        }

        /// <summary>
        /// Binds the store at DeDupStoreUrl, then starts the store's background process with the
        /// same config object.
        /// </summary>
        private void AddDeDupStoreServices(ServerConfig serverConfig)
        {
            var implConfig = ConfigureDeDupStore();
            if (implConfig is null) return;
            BindInterface(
                serverConfig,
                Ralneren.DeDupStore.StoreSkeleton_V0.GetStaticInfo(), DedupStoreImpl_V0.Factory,
                implConfig.targetPath, implConfig);
            DedupStoreImpl_V0.StartBackgroundProcess(implConfig);
        }

        /// <summary>
        /// Builds a store config whose chunk store location is the DeDupStoreDatabase option,
        /// "SyncDataStorage" by default.
        /// </summary>
        private ImplConfig? ConfigureDeDupStore()
        {
            var location = _applicationOptions.DeDupStoreDatabase;
            // Configure the de-dup store
            var ddStorePath = _applicationOptions.DeDupStoreUrl;

            var ddStore = new ImplConfig
            {
                targetPath = ddStorePath,
                ddConfig = new()
            };

            ddStore.ddConfig.store = new LiteChunkStore { location = location };
            return ddStore;
        }

        /// <summary>
        /// Forwards to ServerConfig.Add; implConfig may be null.
        /// </summary>
        private void BindInterface(
            ServerConfig serverConfig,
            SkeletonStaticInfo skeletonStaticInfo,
            Func<ServerImplContext, ImplConfigBase, Task<Interface>> implFactory,
            string targetPath,
            ImplConfigBase? implConfig = null)
        {
            serverConfig.Add(skeletonStaticInfo, implFactory, targetPath, implConfig);
        }
    }
}

// Stand-in for the maker's LanvoTec.ClientNotification and LanvoTec.Messages libraries: the
// program's link to the link client's /clientLink channel (stubs/LinkClient serves it).
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text.Json;
using LanvoTec.Messages;
using LanvoTec.Serilog;
using MediatR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace LanvoTec.Messages
{
    /// <summary>A topic the link client sent to this program.</summary>
    public class LanvoTecNotification : INotification
    {
        public string Topic { get; set; } = "";
    }
}

namespace LanvoTec.ClientNotification
{
    public class ClientNotificationOptions
    {
        /// <summary>The channel, http(s)://link/clientLink.</summary>
        public string LanvoTecUrl { get; set; } = "";
        public string ClientName { get; set; } = "";
        /// <summary>Topic prefixes this program wants; none means all.</summary>
        public ICollection<string> MessageTypes { get; } = new List<string>();
    }

    /// <summary>Uploads the program's newest text and JSON log files to the link client.</summary>
    public class LogPusher(IHttpClientFactory httpClientFactory, ILogger<LogPusher> logger)
    {
        public async Task PushLogsAsync(ClientNotificationOptions options, CancellationToken ct)
        {
            var config = LanvoTecLoggingConfig.Current;
            if (config == null)
                return;
            var baseUrl = options.LanvoTecUrl[..options.LanvoTecUrl.LastIndexOf("/clientLink", StringComparison.Ordinal)];
            using var http = httpClientFactory.CreateClient();
            foreach (var format in new[] { config.FileLoggingEnabled ? config.FileLoggingFormat : "", config.JsonFileLoggingEnabled ? config.JsonFileLoggingFormat : "" })
            {
                var file = NewestLogFile(format);
                if (file == null)
                    continue;
                await using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                var url = $"{baseUrl}/api/logs/{Uri.EscapeDataString(options.ClientName)}?file={Uri.EscapeDataString(Path.GetFileName(file))}";
                var response = await http.PostAsync(url, new StreamContent(stream), ct);
                logger.LogInformation("Log file {File} pushed to the link client: {Status}.", file, response.StatusCode);
            }
        }

        /// <summary>The newest file that a daily rolling format has written, e.g. logs/App-20261214.log for logs/App-.log.</summary>
        static string? NewestLogFile(string format)
        {
            var dir = Path.GetDirectoryName(Path.GetFullPath(format));
            if (format.Length == 0 || dir == null || !Directory.Exists(dir))
                return null;
            var pattern = Path.GetFileNameWithoutExtension(format) + "*" + Path.GetExtension(format);
            return Directory.GetFiles(dir, pattern).OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault();
        }
    }

    /// <summary>
    /// Keeps a WebSocket to the channel, reconnecting every 5 s while down. A notification is
    /// published through MediatR; a log request is answered by the LogPusher when registered.
    /// </summary>
    public class ClientLinkService(ClientNotificationOptions options, IServiceProvider services, ILogger<ClientLinkService> logger) : BackgroundService
    {
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    await ListenAsync(stoppingToken);
                }
                catch (Exception e) when (!stoppingToken.IsCancellationRequested)
                {
                    logger.LogWarning("Link to {Url} lost: {Error}", options.LanvoTecUrl, e.Message);
                }
                await Task.Delay(5000, stoppingToken).ContinueWith(_ => { });
            }
        }

        async Task ListenAsync(CancellationToken ct)
        {
            var url = new UriBuilder(options.LanvoTecUrl);
            url.Scheme = url.Scheme == "https" ? "wss" : "ws";
            url.Query = $"clientName={Uri.EscapeDataString(options.ClientName)}&messageTypes={Uri.EscapeDataString(string.Join(",", options.MessageTypes))}";
            using var ws = new ClientWebSocket();
            await ws.ConnectAsync(url.Uri, ct);
            logger.LogInformation("Linked to {Url} as {Client}.", options.LanvoTecUrl, options.ClientName);

            var buffer = new byte[16 * 1024];
            while (ws.State == WebSocketState.Open)
            {
                using var message = new MemoryStream();
                WebSocketReceiveResult result;
                do
                {
                    result = await ws.ReceiveAsync(buffer, ct);
                    message.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);
                if (result.MessageType == WebSocketMessageType.Close)
                    return;

                var link = JsonSerializer.Deserialize<LinkMessage>(message.ToArray(), JsonSerializerOptions.Web)!;
                using var scope = services.CreateScope();
                if (link.Type == "notification")
                    await scope.ServiceProvider.GetRequiredService<IPublisher>().Publish(new LanvoTecNotification { Topic = link.Topic }, ct);
                else if (link.Type == "pushLogs" && scope.ServiceProvider.GetService<LogPusher>() is { } pusher)
                    await pusher.PushLogsAsync(options, ct);
            }
        }

        record LinkMessage(string Type, string Topic);
    }

    public static class ClientNotificationExtensions
    {
        public static IServiceCollection AddClientNotification(this IServiceCollection services, Action<ClientNotificationOptions> configure)
        {
            var options = new ClientNotificationOptions();
            configure(options);
            services.AddSingleton(options);
            services.AddHostedService<ClientLinkService>();
            return services;
        }

        /// <summary>Lets the link client ask for the program's log files over the channel.</summary>
        public static IServiceCollection AddPushLogsOnRequestFromServer(this IServiceCollection services)
        {
            services.AddHttpClient();
            services.AddSingleton<LogPusher>();
            return services;
        }
    }
}

// Stand-in for the LanvoTec link client service that the programs reach at LinkClientUrl or
// ServiceAddressOptions:LinkClientAddress: server URL, tokens, client configurations, message
// decryption, the /clientLink channel, log uploads and user activity batches.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LinkClient;

/// <summary>
/// Settings (section "LinkClient"): ServerUrl, EncryptionKey (Base64 AES key) and DataFile (JSON
/// with "configs": client name → configuration).
/// </summary>
public class LinkClientServer
{
    record Link(WebSocket Socket, string ClientName, string[] MessageTypes);

    readonly ConcurrentDictionary<Guid, Link> links_ = new();
    string token_ = NewToken();

    /// <summary>Uploaded log files: client name → file name → content.</summary>
    public ConcurrentDictionary<string, ConcurrentDictionary<string, byte[]>> UploadedLogs { get; } = new();
    /// <summary>The bodies posted to /api/transfertask, in order.</summary>
    public ConcurrentQueue<string> TransferTasks { get; } = new();
    public int NumLinks => links_.Count;

    static string NewToken() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(24));

    /// <summary>Builds the stand-in on the appsettings.json beside it and the args, and starts it.</summary>
    public static async Task<(WebApplication app, LinkClientServer server)> StartAsync(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        var server = new LinkClientServer();
        var app = builder.Build();
        server.Map(app, app.Configuration.GetSection("LinkClient"));
        await app.StartAsync();
        return (app, server);
    }

    void Map(WebApplication app, IConfigurationSection settings)
    {
        var key = Convert.FromBase64String(settings["EncryptionKey"] ?? "");
        var dataFile = Path.Combine(AppContext.BaseDirectory, settings["DataFile"] ?? "linkclient-data.json");

        app.UseWebSockets();
        app.MapGet("/api/serverurl", () => new { url = settings["ServerUrl"] });
        app.MapGet("/api/token", (bool forceRefresh) =>
        {
            if (forceRefresh)
                token_ = NewToken();
            return new { token = token_ };
        });
        app.MapGet("/api/configs/{clientName}", (string clientName) =>
        {
            var configs = JsonNode.Parse(File.ReadAllText(dataFile))?["configs"]?[clientName];
            return configs == null ? Results.NotFound() : Results.Content(configs.ToJsonString(), "application/json");
        });
        app.MapPost("/api/decrypt", (EncryptedMessageBody body) =>
        {
            try
            {
                return Results.Ok(new { message = Decrypt(key, body.EncryptedMessage) });
            }
            catch (Exception e) when (e is FormatException || e is CryptographicException)
            {
                return Results.BadRequest(e.Message);
            }
        });
        app.MapPost("/api/notify", async (Notification body) => new { reached = await SendAsync(new { type = "notification", topic = body.Topic }, body.Topic, "") });
        app.MapPost("/api/requestlogs", async (string? clientName) => new { reached = await SendAsync(new { type = "pushLogs", topic = "" }, null, clientName ?? "") });
        app.MapPost("/api/logs/{clientName}", async (string clientName, string file, HttpRequest request) =>
        {
            using var content = new MemoryStream();
            await request.Body.CopyToAsync(content);
            UploadedLogs.GetOrAdd(clientName, _ => new())[file] = content.ToArray();
            return Results.Ok();
        });
        app.MapGet("/api/logs/{clientName}", (string clientName) =>
            UploadedLogs.TryGetValue(clientName, out var files) ? files.Keys.ToArray() : Array.Empty<string>());
        app.MapPost("/api/transfertask", async (HttpRequest request) =>
        {
            TransferTasks.Enqueue(await new StreamReader(request.Body).ReadToEndAsync());
            return Results.Ok();
        });
        app.MapGet("/api/transfertask", () => Results.Content("[" + string.Join(",", TransferTasks) + "]", "application/json"));
        app.Map("/clientLink", async (HttpContext context) =>
        {
            if (!context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                return;
            }
            var messageTypes = (context.Request.Query["messageTypes"].ToString()).Split(',', StringSplitOptions.RemoveEmptyEntries);
            var id = Guid.NewGuid();
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            links_[id] = new Link(socket, context.Request.Query["clientName"].ToString(), messageTypes);
            try
            {
                var buffer = new byte[1024];
                while (socket.State == WebSocketState.Open && (await socket.ReceiveAsync(buffer, context.RequestAborted)).MessageType != WebSocketMessageType.Close)
                {
                }
            }
            catch (Exception e) when (e is WebSocketException || e is OperationCanceledException)
            {
            }
            finally
            {
                links_.TryRemove(id, out _);
            }
        });
    }

    /// <summary>
    /// Sends to the linked programs: for a topic those whose message types match it (or that
    /// named none), else those of the client name (all when empty). Gives how many were reached.
    /// </summary>
    async Task<int> SendAsync(object message, string? topic, string clientName)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(message);
        int reached = 0;
        foreach (var link in links_.Values)
        {
            bool wanted = topic != null
                ? link.MessageTypes.Length == 0 || link.MessageTypes.Any(type => topic.StartsWith(type, StringComparison.Ordinal))
                : clientName.Length == 0 || link.ClientName == clientName;
            if (!wanted)
                continue;
            await link.Socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None);
            reached++;
        }
        return reached;
    }

    /// <summary>AES-CBC with a random IV in front of the cipher text, all Base64.</summary>
    public static string Encrypt(byte[] key, string plainText)
    {
        using var aes = Aes.Create();
        aes.Key = key;
        var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(plainText), aes.IV);
        return Convert.ToBase64String(aes.IV.Concat(cipher).ToArray());
    }

    public static string Decrypt(byte[] key, string encrypted)
    {
        var data = Convert.FromBase64String(encrypted);
        using var aes = Aes.Create();
        aes.Key = key;
        return Encoding.UTF8.GetString(aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16)));
    }

    record EncryptedMessageBody(string EncryptedMessage);
    record Notification(string Topic);
}

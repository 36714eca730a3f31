// Stand-in for the ship API: a gRPC server on 127.0.0.1 that serves the accounts and groups of its
// JSON data file, with each provisioning password encrypted by the key it shares with the link
// client stand-in.
using System.Text.Json;
using Access.Client.Shared;
using Access.Client.Shared.Generated;
using Grpc.Core;

namespace ShipApi;

public class ShipApiData
{
    public List<AccountData> Accounts { get; set; } = new();

    public class AccountData
    {
        public long Id { get; set; }
        public string Email { get; set; } = "";
        public string Name { get; set; } = "";
        public string? Rank { get; set; }
        public bool IsStationary { get; set; }
        public bool HasHire { get; set; }
        public string ProvisioningPassword { get; set; } = "";
        public List<long> GroupIds { get; set; } = new();
        public Dictionary<string, string> UserFields { get; set; } = new();
    }

    /// <summary>Read on every call, so a changed file shows at once.</summary>
    public static ShipApiData Load(string dataFile) =>
        JsonSerializer.Deserialize<ShipApiData>(File.ReadAllText(dataFile), JsonSerializerOptions.Web) ?? new();
}

/// <summary>
/// Settings (section "ShipApi"): EncryptionKey (Base64 AES key, the link client's) and DataFile.
/// </summary>
public static class ShipApiServer
{
    /// <summary>Builds the stand-in on the appsettings.json beside it and the args, and starts it.</summary>
    public static async Task<WebApplication> StartAsync(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.ConfigureEndpointDefaults(listen => listen.Protocols = Microsoft.AspNetCore.Server.Kestrel.Core.HttpProtocols.Http2));
        builder.Services.AddGrpc();
        var settings = builder.Configuration.GetSection("ShipApi");
        builder.Services.AddSingleton(new ShipApiSettings(Path.Combine(AppContext.BaseDirectory, settings["DataFile"] ?? "shipapi-data.json"),
            Convert.FromBase64String(settings["EncryptionKey"] ?? "")));
        var app = builder.Build();
        app.MapGrpcService<AccountService>();
        await app.StartAsync();
        return app;
    }
}

public record ShipApiSettings(string DataFile, byte[] EncryptionKey);

public class AccountService(ShipApiSettings settings) : Account.AccountBase
{
    public override Task<ListAccountDetailsReply> ListAccountDetails(ListAccountDetailsRequest request, ServerCallContext context)
    {
        var reply = new ListAccountDetailsReply();
        foreach (var account in ShipApiData.Load(settings.DataFile).Accounts.Where(a => a.GroupIds.Intersect(request.GroupIds).Any()))
        {
            var details = new AccountDetails
            {
                Id = account.Id, Email = account.Email, Name = account.Name, IsStationary = account.IsStationary, HasHire = account.HasHire,
                ProvisioningPassword = LinkClient.LinkClientServer.Encrypt(settings.EncryptionKey, account.ProvisioningPassword),
                GroupIds = { account.GroupIds }, UserFields = { account.UserFields }
            };
            if (account.Rank != null)
                details.Rank = account.Rank;
            reply.AccountDtos.Add(details);
        }
        return Task.FromResult(reply);
    }

    public override Task<ListAccountsReply> ListAccounts(ListAccountsRequest request, ServerCallContext context)
    {
        var reply = new ListAccountsReply();
        foreach (var account in ShipApiData.Load(settings.DataFile).Accounts)
            reply.AccountDtos.Add(new AccountDto { Id = account.Id, Email = account.Email, Name = account.Name, GroupIds = { account.GroupIds } });
        return Task.FromResult(reply);
    }
}

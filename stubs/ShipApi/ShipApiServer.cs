// Stand-in for the ship API: a gRPC server on 127.0.0.1 that serves the accounts, groups, roles,
// hires, ship and settings of its JSON data file, with each provisioning password encrypted by the
// key it shares with the link client stand-in. Changed passwords, registered hires, password reset
// requests and generated client secrets live in memory until it stops.
using System.Text.Json;
using Access.Client.Shared;
using Access.Client.Shared.Generated;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using ConnectionSuite.Client.Ship;
using ConnectionSuite.Client.UserActivity;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;

namespace ShipApi;

public class ShipApiData
{
    public string ShipName { get; set; } = "";
    public bool UserActivityAuditEnabled { get; set; }
    public string PasswordRegex { get; set; } = "";
    public List<string> Approvers { get; set; } = new();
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
        public string Password { get; set; } = "";
        public bool ForceChangePassword { get; set; }
        /// <summary>The role accounts this account may act as.</summary>
        public List<long> RoleAccountIds { get; set; } = new();
    }

    public AccountData? Find(string email) =>
        Accounts.FirstOrDefault(a => a.Email.Equals(email, StringComparison.OrdinalIgnoreCase));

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
        app.MapGrpcService<ConfigKeyValueService>();
        app.MapGrpcService<ShipService>();
        app.MapGrpcService<UserActivityService>();
        await app.StartAsync();
        return app;
    }
}

public record ShipApiSettings(string DataFile, byte[] EncryptionKey)
{
    public ConcurrentDictionary<string, string> Passwords { get; } = new(StringComparer.OrdinalIgnoreCase);
    public ConcurrentDictionary<long, HireStatus> Hires { get; } = new();
    public ConcurrentDictionary<string, string> ClientSecrets { get; } = new();
    public ConcurrentBag<string> PasswordChangeRequests { get; } = new();
}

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

    public override Task<AuthenticationReply> Authenticate(AuthenticationRequest request, ServerCallContext context)
    {
        var account = ShipApiData.Load(settings.DataFile).Find(request.Username);
        if (account == null || request.Password != settings.Passwords.GetValueOrDefault(account.Email, account.Password))
            throw new RpcException(new Status(StatusCode.Unauthenticated, "Invalid email or password"));
        var dto = new AccountDto
        {
            Id = account.Id, Email = account.Email, Name = account.Name, IsStationary = account.IsStationary,
            HasHire = account.HasHire,
            ForceChangePassword = account.ForceChangePassword && !settings.Passwords.ContainsKey(account.Email)
        };
        return Task.FromResult(new AuthenticationReply { SuccessfulAuthenticationReply = new SuccessfulAuthenticationReply { AccountDto = dto } });
    }

    /// <summary>The personal account first, then its role accounts.</summary>
    public override Task<GetAccountRolesReply> GetAccountRoles(GetAccountRolesRequest request, ServerCallContext context)
    {
        var data = ShipApiData.Load(settings.DataFile);
        var reply = new GetAccountRolesReply();
        var account = data.Accounts.FirstOrDefault(a => a.Id == request.AccountId);
        if (account != null)
            foreach (var role in data.Accounts.Where(a => a.Id == account.Id || account.RoleAccountIds.Contains(a.Id)))
                reply.AccountRoles.Add(new AccountRoleDto { AccountId = role.Id, Email = role.Email, Name = role.Name });
        return Task.FromResult(reply);
    }

    public override Task<ChangeAccountPasswordReply> ChangeAccountPassword(ChangeAccountPasswordRequest request, ServerCallContext context)
    {
        var data = ShipApiData.Load(settings.DataFile);
        if (data.Find(request.Username) is not { } account)
            return Task.FromResult(new ChangeAccountPasswordReply { FailedChangeAccountPasswordReply = new() { ErrorMessage = "Unknown account" } });
        if (!System.Text.RegularExpressions.Regex.IsMatch(request.NewPassword, data.PasswordRegex))
            return Task.FromResult(new ChangeAccountPasswordReply { FailedChangeAccountPasswordReply = new() { ErrorMessage = "The password does not meet the password policy" } });
        settings.Passwords[account.Email] = request.NewPassword;
        return Task.FromResult(new ChangeAccountPasswordReply { SuccessfulChangeAccountPasswordReply = new() });
    }

    public override Task<GetAccountPasswordPolicyReply> GetAccountPasswordPolicy(GetAccountPasswordPolicyRequest request, ServerCallContext context) =>
        Task.FromResult(new GetAccountPasswordPolicyReply { PasswordRegex = ShipApiData.Load(settings.DataFile).PasswordRegex });

    public override Task<GetAccountHireReply> GetAccountHire(GetAccountHireRequest request, ServerCallContext context)
    {
        var account = ShipApiData.Load(settings.DataFile).Find(request.Username);
        var status = account == null ? HireStatus.None : account.HasHire ? HireStatus.Approved : settings.Hires.GetValueOrDefault(account.Id);
        return Task.FromResult(new GetAccountHireReply { Status = status });
    }

    /// <summary>A registered hire waits for the shore's approval, so it stays pending here.</summary>
    public override Task<RegisterHireReply> RegisterHire(RegisterHireRequest request, ServerCallContext context)
    {
        settings.Hires[request.AccountId] = HireStatus.Pending;
        return Task.FromResult(new RegisterHireReply { FromDate = request.FromDate, ToDate = request.ToDate, Status = HireStatus.Pending });
    }

    public override Task<RequestPasswordChangeReply> RequestPasswordChange(RequestPasswordChangeRequest request, ServerCallContext context)
    {
        if (ShipApiData.Load(settings.DataFile).Find(request.Email) == null)
            throw new RpcException(new Status(StatusCode.NotFound, "No account with this email"));
        settings.PasswordChangeRequests.Add(request.Email);
        return Task.FromResult(new RequestPasswordChangeReply());
    }

    public override Task<GetApproversOfRequestResetPasswordReply> GetApproversOfRequestResetPassword(GetApproversOfRequestResetPasswordRequest request, ServerCallContext context) =>
        Task.FromResult(new GetApproversOfRequestResetPasswordReply { Names = { ShipApiData.Load(settings.DataFile).Approvers } });
}

/// <summary>Generates one random secret per client id and keeps answering it.</summary>
public class ConfigKeyValueService(ShipApiSettings settings) : Access.Client.Shared.Generated.ConfigKeyValue.ConfigKeyValueBase
{
    public override Task<GenerateClientSecretsReply> GenerateClientSecrets(GenerateClientSecretsRequest request, ServerCallContext context)
    {
        var reply = new GenerateClientSecretsReply();
        foreach (var clientId in request.ClientIds)
            reply.ClientDetails.Add(new ClientDetails
            {
                ClientId = clientId,
                ClientSecret = settings.ClientSecrets.GetOrAdd(clientId, _ => Convert.ToBase64String(RandomNumberGenerator.GetBytes(24)))
            });
        return Task.FromResult(reply);
    }
}

public class ShipService(ShipApiSettings settings) : Ship.ShipBase
{
    public override Task<ShipInfoReply> GetShipInfo(Empty request, ServerCallContext context) =>
        Task.FromResult(new ShipInfoReply { Name = ShipApiData.Load(settings.DataFile).ShipName });
}

public class UserActivityService(ShipApiSettings settings) : UserActivity.UserActivityBase
{
    public override Task<UserActivityConfigurationReply> GetUserActivityConfiguration(Empty request, ServerCallContext context) =>
        Task.FromResult(new UserActivityConfigurationReply { UserActivityAuditEnabled = ShipApiData.Load(settings.DataFile).UserActivityAuditEnabled });
}

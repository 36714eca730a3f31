/*
 * Background service that seeds the OpenIddict store with the fixed clients and the custom scopes
 * at startup. ExecuteAsync calls Initialize until it completes. Each attempt fetches all client
 * secrets in one request, then creates missing applications or brings existing ones in line, all
 * inside a single DI scope. Roundcube and Ship GUI are rewritten from their descriptors whenever
 * they already exist, while the introspection-only clients are created once and afterwards only
 * have their secret refreshed. Any exception, such as a missing secret or a short secret reply,
 * abandons the attempt, and the whole sequence runs again after 30 seconds.
 */
using Access.Client.Shared;
using Access.Client.Shared.ConfigKeyValue;
using BranoLin.Client.Configuration;
using BranoLin.Client.Data;
using BranoLin.Client.Utils;
using Microsoft.Extensions.Options;
using OpenIddict.Abstractions;

namespace BranoLin.Client;

public class Worker : BackgroundService
{
	/// <summary>
	/// The root provider; scoped services such as the application manager come from a scope created
	/// per attempt.
	/// </summary>
	private readonly IServiceProvider _serviceProvider;
	/// <summary>
	/// Client for the remote service that generates the client secrets.
	/// </summary>
	private readonly ConfigKeyValueClient _configKeyValueClient;
	private readonly ILogger<Worker> _logger;

	public Worker(IServiceProvider _serviceProvider, ConfigKeyValueClient _configKeyValueClient,
		ILogger<Worker> _logger, IOptions<GetClientSecretsOptions> _getClientSecretsOptions)
	{
		this._serviceProvider = _serviceProvider;
		this._configKeyValueClient = _configKeyValueClient;
		this._logger = _logger;
	}
        
	protected override async Task ExecuteAsync(CancellationToken cancellationToken)
	{
		// Loops only until one attempt succeeds; the break after a successful Initialize ends the
		// service's work rather than repeating it.
		while(!cancellationToken.IsCancellationRequested)
		{
			try
			{
				await Initialize(cancellationToken);
				_logger.LogInformation("Finished initializing");
				break;
			}
			catch(Exception e)
			{
				_logger.LogError(e, "Failed to initialize, retrying in 30 seconds...");
				// Passing the token lets a stop request cut the wait short; Task.Delay then throws
				// an OperationCanceledException that leaves the loop.
				await Task.Delay(TimeSpan.FromSeconds(30), cancellationToken);
			}
		}
	}
	private async Task Initialize(CancellationToken cancellationToken)
	{
		// One scope per attempt, disposed when the attempt ends, so a retry never reuses services
		// resolved by the previous try.
		await using var scope = _serviceProvider.CreateAsyncScope();

		// Fetched first, so a failed secret request aborts before anything is written to the
		// store.
		var clientSecretsResponse = await GetClientSecrets(cancellationToken);

		var context = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
		// The manager interface works with object, so results are cast to AccessApplication to
		// reach the store's own columns.
		var openIddictApplicationManager = scope.ServiceProvider.GetRequiredService<IOpenIddictApplicationManager>();


		// Roundcube
		var roundcubeClientSecret = FindClientSecretFor(ClientIds.Roundcube, clientSecretsResponse);
		// A missing secret fails this attempt, and ExecuteAsync retries the whole setup.
		if(string.IsNullOrEmpty(roundcubeClientSecret))
		{
			_logger.LogError("Client secret for {clientId} not found", ClientIds.Roundcube);
			// The message names the client, so the retry log written in ExecuteAsync shows which
			// secret was missing.
			throw new InvalidOperationException($"Client secret for {ClientIds.Roundcube} not found");
		}
		// Roundcube is a confidential client using the authorization code flow with refresh
		// tokens; the raw "scp:mail" string equals the mail permission that Ship GUI builds from
		// the scope prefix.
		var roundcubeApplication = new OpenIddictApplicationDescriptor
		{
			ClientId = ClientIds.Roundcube,
			ClientSecret = roundcubeClientSecret,
			ClientType = OpenIddictConstants.ClientTypes.Confidential,
			ConsentType = OpenIddictConstants.ConsentTypes.Implicit,
			Permissions =
			{
				OpenIddictConstants.Permissions.Endpoints.Authorization,
				OpenIddictConstants.Permissions.Endpoints.EndSession,
				OpenIddictConstants.Permissions.Endpoints.Token,
				OpenIddictConstants.Permissions.Endpoints.Revocation,
				OpenIddictConstants.Permissions.ResponseTypes.Code,
				OpenIddictConstants.Permissions.GrantTypes.AuthorizationCode,
				OpenIddictConstants.Permissions.GrantTypes.RefreshToken,
				OpenIddictConstants.Permissions.Scopes.Email,
				OpenIddictConstants.Permissions.Scopes.Profile,
				OpenIddictConstants.Permissions.Endpoints.Introspection,
				"scp:mail"
			},
			RedirectUris = { new Uri("http://localhost/Shore/Services/Webmail/index.php/login/oauth") },
			DisplayName = "Webmail"
		};

		// Register the application, or fetch it if it already exists
		if(await openIddictApplicationManager.FindByClientIdAsync(ClientIds.Roundcube) is AccessApplication roundcubeDbConfig)
		{
			// An existing row is overwritten from the descriptor, so changes made to it elsewhere
			// are replaced on each start; the secret is then handed to the manager through the
			// secret-taking UpdateAsync overload.
			await openIddictApplicationManager.PopulateAsync(roundcubeDbConfig,
				roundcubeApplication);
			await openIddictApplicationManager.UpdateAsync(roundcubeDbConfig,
				roundcubeClientSecret, cancellationToken: cancellationToken);
		}
		else
		{
			var createdApplication = await openIddictApplicationManager.CreateAsync(roundcubeApplication);
			var accessApplication = createdApplication as AccessApplication;

			// Only newly created applications get the audit flag set; existing rows keep the value
			// they hold, since the descriptor carries no such flag.
			await SetUserActivityEnabled(openIddictApplicationManager, accessApplication);
		}



		// Ship GUI is a public client with no secret, which is why it is absent from the secret
		// request, and it must use PKCE for the code flow.
		var shipGuiApplication = new OpenIddictApplicationDescriptor
		{
			ClientId = ClientIds.ShipGui,
			ConsentType = OpenIddictConstants.ConsentTypes.Implicit,
			ClientType = OpenIddictConstants.ClientTypes.Public,
			Permissions =
			{
				OpenIddictConstants.Permissions.Endpoints.Authorization,
				OpenIddictConstants.Permissions.Endpoints.EndSession,
				OpenIddictConstants.Permissions.Endpoints.Revocation,
				OpenIddictConstants.Permissions.GrantTypes.RefreshToken,
				OpenIddictConstants.Permissions.Endpoints.Token,
				OpenIddictConstants.Permissions.ResponseTypes.Code,
				OpenIddictConstants.Permissions.GrantTypes.AuthorizationCode,
				OpenIddictConstants.Permissions.Scopes.Email,
				OpenIddictConstants.Permissions.Scopes.Profile,
				OpenIddictConstants.Permissions.Prefixes.Scope + CustomScopes.Api,
				OpenIddictConstants.Permissions.Prefixes.Scope + CustomScopes.Mail
			},
			RedirectUris = { new Uri("http://localhost/Shore/Services/Webmail/index.php/login/oauth") },
			Requirements = { OpenIddictConstants.Requirements.Features.ProofKeyForCodeExchange },
			DisplayName = "Ship GUI"
		};

		// Register the application, or fetch it if it already exists
		if(await openIddictApplicationManager.FindByClientIdAsync(ClientIds.ShipGui) is AccessApplication shipGuiDbConfig)
		{
			await openIddictApplicationManager.PopulateAsync(shipGuiDbConfig,
				shipGuiApplication);
			// With no secret to store, the plain UpdateAsync overload is enough here.
			await openIddictApplicationManager.UpdateAsync(shipGuiDbConfig);
		}
		else
		{
			var createdApplication = await openIddictApplicationManager.CreateAsync(shipGuiApplication);
			var accessApplication = createdApplication as AccessApplication;
			
			await SetUserActivityEnabled(openIddictApplicationManager, accessApplication);
		}

		// Introspection-only clients are created once with their secret; later runs never rewrite
		// their descriptor, only their secret.
		if(await openIddictApplicationManager.FindByClientIdAsync(ClientIds.Imap) is null)
		{
			var imapClientSecret = FindClientSecretFor(ClientIds.Imap, clientSecretsResponse);
			if(string.IsNullOrEmpty(imapClientSecret))
			{
				_logger.LogError("Client secret for {clientId} not found", ClientIds.Imap);
				throw new InvalidOperationException($"Client secret for {ClientIds.Imap} not found");
			}

			// These clients may only call the introspection endpoint, and the scopes below list
			// them as resources, so they check tokens rather than obtain them.
			var createdApplication =
				await openIddictApplicationManager.CreateAsync(new OpenIddictApplicationDescriptor
				{
					ClientId = ClientIds.Imap,
					ClientSecret = imapClientSecret,
					Permissions =
					{
						OpenIddictConstants.Permissions.Endpoints.Introspection
					},
					DisplayName = "IMAP"
				});
			var accessApplication = createdApplication as AccessApplication;
			
			await SetUserActivityEnabled(openIddictApplicationManager, accessApplication);
		}
		else
		{
			await UpdateClientSecret(openIddictApplicationManager, ClientIds.Imap, clientSecretsResponse);
		}

		if(await openIddictApplicationManager.FindByClientIdAsync(ClientIds.Ldap) is null)
		{
			var ldapClientSecret = FindClientSecretFor(ClientIds.Ldap, clientSecretsResponse);
			if(string.IsNullOrEmpty(ldapClientSecret))
			{
				_logger.LogError("Client secret for {clientId} not found", ClientIds.Ldap);
				throw new InvalidOperationException($"Client secret for {ClientIds.Ldap} not found");
			}

			var createdApplication =
				await openIddictApplicationManager.CreateAsync(new OpenIddictApplicationDescriptor
				{
					ClientId = ClientIds.Ldap,
					ClientSecret = ldapClientSecret,
					Permissions =
					{
						OpenIddictConstants.Permissions.Endpoints.Introspection
					},
					DisplayName = "LDAP"
				});
			var accessApplication = createdApplication as AccessApplication;
			
			await SetUserActivityEnabled(openIddictApplicationManager, accessApplication);
		}
		else
		{
			await UpdateClientSecret(openIddictApplicationManager, ClientIds.Ldap, clientSecretsResponse);
		}

		if(await openIddictApplicationManager.FindByClientIdAsync(ClientIds.ShipApi) is null)
		{
			var shipApiClientSecret = FindClientSecretFor(ClientIds.ShipApi, clientSecretsResponse);
			if(string.IsNullOrEmpty(shipApiClientSecret))
			{
				_logger.LogError("Client secret for {clientId} not found", ClientIds.ShipApi);
				throw new InvalidOperationException($"Client secret for {ClientIds.ShipApi} not found");
			}

			var createdApplication =
				await openIddictApplicationManager.CreateAsync(new OpenIddictApplicationDescriptor
				{
					ClientId = ClientIds.ShipApi,
					ClientSecret = shipApiClientSecret,
					Permissions =
					{
						OpenIddictConstants.Permissions.Endpoints.Introspection
					},
					DisplayName = "Ship API"
				});
			var accessApplication = createdApplication as AccessApplication;
			
			await SetUserActivityEnabled(openIddictApplicationManager, accessApplication);
		}
		else
		{
			await UpdateClientSecret(openIddictApplicationManager, ClientIds.ShipApi, clientSecretsResponse);
		}

		if(await openIddictApplicationManager.FindByClientIdAsync(ClientIds.Smtp) is null)
		{
			var smtpClientSecret = FindClientSecretFor(ClientIds.Smtp, clientSecretsResponse);
			if(string.IsNullOrEmpty(smtpClientSecret))
			{
				_logger.LogError("Client secret for {clientId} not found", ClientIds.Smtp);
				throw new InvalidOperationException($"Client secret for {ClientIds.Smtp} not found");
			}

			var createdApplication =
				await openIddictApplicationManager.CreateAsync(new OpenIddictApplicationDescriptor
				{
					ClientId = ClientIds.Smtp,
					ClientSecret = smtpClientSecret,
					Permissions =
					{
						OpenIddictConstants.Permissions.Endpoints.Introspection
					},
					DisplayName = "Smtp"
				});
			var accessApplication = createdApplication as AccessApplication;
			
			await SetUserActivityEnabled(openIddictApplicationManager, accessApplication);
		}
		else
		{
			await UpdateClientSecret(openIddictApplicationManager, ClientIds.Smtp, clientSecretsResponse);
		}

		if(await openIddictApplicationManager.FindByClientIdAsync(ClientIds.Pop3) is null)
		{
			var pop3ClientSecret = FindClientSecretFor(ClientIds.Pop3, clientSecretsResponse);
			if(string.IsNullOrEmpty(pop3ClientSecret))
			{
				_logger.LogError("Client secret for {clientId} not found", ClientIds.Pop3);
				throw new InvalidOperationException($"Client secret for {ClientIds.Pop3} not found");
			}

			var createdApplication =
				await openIddictApplicationManager.CreateAsync(new OpenIddictApplicationDescriptor
				{
					ClientId = ClientIds.Pop3,
					ClientSecret = pop3ClientSecret,
					Permissions =
					{
						OpenIddictConstants.Permissions.Endpoints.Introspection
					},
					DisplayName = "Pop3"
				});
			var accessApplication = createdApplication as AccessApplication;
			
			await SetUserActivityEnabled(openIddictApplicationManager, accessApplication);
		}

		// This call sits outside the branch above, so it runs whether or not Pop3 was just
		// created.
		await UpdateClientSecret(openIddictApplicationManager, ClientIds.Pop3, clientSecretsResponse);

		var manager = scope.ServiceProvider.GetRequiredService<IOpenIddictScopeManager>();
		// Scopes are created only when missing; an existing scope keeps its stored resource list
		// even if the list here changes.
		if(await manager.FindByNameAsync(CustomScopes.Mail) is null)
		{
			await manager.CreateAsync(new OpenIddictScopeDescriptor
			{
				Name = CustomScopes.Mail,
				Resources =
				{
					ClientIds.Imap,
					ClientIds.Pop3,
					ClientIds.Smtp,
					ClientIds.Ldap
				}
			});
		}

		if(await manager.FindByNameAsync(CustomScopes.Api) is null)
		{
			await manager.CreateAsync(new OpenIddictScopeDescriptor
			{
				Name = CustomScopes.Api,
				Resources =
				{
					ClientIds.ShipApi
				}
			});
		}
	}

	/// <summary>
	/// Relies on the store creating AccessApplication entities; the flag is saved by a second
	/// update right after creation.
	/// </summary>
	private static async Task SetUserActivityEnabled(IOpenIddictApplicationManager openIddictApplicationManager,
		AccessApplication application)
	{
		application.UserActivityAuditEnabled = true;
		await openIddictApplicationManager.UpdateAsync(application);
	}

	/// <summary>
	/// First throws when no detail has the id, which also fails the attempt; with duplicate entries
	/// the first wins, and an empty secret passes through to the caller's check.
	/// </summary>
	private static string FindClientSecretFor(string clientId, GenerateClientSecretsReply clientSecretsResponse)
	{
		return clientSecretsResponse.ClientDetails
			.Where(x => x.ClientId == clientId)
			.Select(x => x.ClientSecret)
			.First();
	}

	/// <summary>
	/// Asks for the secrets of every fixed client except Ship GUI in one call; for example, six ids
	/// requested and five details returned throws, so a partial reply never seeds the store.
	/// </summary>
	private async Task<GenerateClientSecretsReply> GetClientSecrets(CancellationToken cancellationToken)
	{
		GenerateClientSecretsReply? response = null;

		var clientSecretsRequest = new GenerateClientSecretsRequest
		{
			ClientIds =
			{
				ClientIds.Roundcube, ClientIds.Imap, ClientIds.ShipApi, ClientIds.Smtp, ClientIds.Pop3,
				ClientIds.Ldap
			}
		};

		response = await _configKeyValueClient.GenerateClientSecretsAsync(clientSecretsRequest,
			cancellationToken: cancellationToken);

		// Only the count is compared, not which ids came back; a missing id then surfaces in
		// FindClientSecretFor.
		if(response is not null && response.ClientDetails.Count == clientSecretsRequest.ClientIds.Count)
		{
			return response;
		}
		else
		{
			throw new Exception(
				"Did not receive the correct number of client details.");
		}
	}

	/// <summary>
	/// Looks the application up again by id and saves the fetched secret only when it differs from
	/// the stored value; a client not found in the store is skipped.
	/// </summary>
	private static async Task UpdateClientSecret(IOpenIddictApplicationManager openIddictApplicationManager,
		string clientId, GenerateClientSecretsReply clientSecretsResponse)
	{
		var application = await openIddictApplicationManager.FindByClientIdAsync(clientId) as AccessApplication;

		var updatedSecret = FindClientSecretFor(clientId, clientSecretsResponse);
		if(application is not null && application.ClientSecret != updatedSecret)
		{
			await openIddictApplicationManager.UpdateAsync(application, updatedSecret);
		}
	}
}

/*
 * Configures the sign-on web app. ConfigureServices registers MVC and Razor Pages, cookie sign-in,
 * an OpenIddict server backed by a SQLite ApplicationDbContext, gRPC and HTTP clients for the ship
 * API and link client, and a Quartz scheduler with three recurring jobs. Configure then builds the
 * request pipeline. OpenIddict keeps its applications, authorizations, scopes and tokens in the
 * same context that GetConfigJob writes client records to, so the server checks requests against
 * those records. The web host calls ConfigureServices before Configure, and the scheduler starts
 * as a hosted service once the host runs.
 */
using System;
using System.Threading.Tasks;
using LanvoTec.Services.DigitalPlaformClient;
using BranoLin.Client.Common.Configuration;
using BranoLin.Client.Common.Services;
using BranoLin.Client.Data;
using BranoLin.Client.Extensions;
using BranoLin.Client.ScheduledJobs;
using BranoLin.Client.Validations;
using ConnectionSuite.Client.Mail;
using ConnectionSuite.Client.Ship;
using ConnectionSuite.Client.Shared.Infrastructure;
using LanvoTec.ClientNotification;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using OpenIddict.Server;
using OpenIddict.Validation.AspNetCore;
using Quartz;
using MediatR;
using Access.Client.Shared.Account;
using Access.Client.Shared.ConfigKeyValue;
using ConnectionSuite.Client.UserActivity;
using ConnectionSuite.Client.Shared.Extensions;

namespace BranoLin.Client
{
    public class Startup
    {
        public Startup(IConfiguration configuration)
        {
            Configuration = configuration;
        }

        public IConfiguration Configuration { get; }

        // This method gets called by the runtime. Use this method to add services to the container.
        public void ConfigureServices(IServiceCollection services)
        {
           
            services.AddControllers();
            // Razor pages are looked up under /src/Pages instead of the default /Pages folder.
            services.AddRazorPages(options => options.RootDirectory = "/src/Pages");
            AddOpenIdDict(services);

            // Cookie sign-in is the default scheme, so pages and endpoints that name no scheme use
            // the "Access" cookie.
            services.AddAuthentication(options => { options.DefaultScheme = CookieAuthenticationDefaults.AuthenticationScheme; })
                    .AddCookie(options =>
                    {
                        options.Cookie.Name = "Access";
                        options.ExpireTimeSpan = TimeSpan.FromHours(12);
                        // With sliding expiration off, the "Access" cookie lapses 12 hours after
                        // sign-in, however active the user is.
                        options.SlidingExpiration = false;
                    })
                    .AddCookie("RoleInitialSetup", o =>
                    {
                        // This second scheme must be named explicitly to be used; its cookie
                        // slides, so it lapses only after about an hour without requests.
                        o.ExpireTimeSpan = TimeSpan.FromHours(1);
                        o.Cookie.Name = "initial_setup";
                        o.SlidingExpiration = true;
                    });

            services.AddHostedService<Worker>();

            // The relative file name resolves against the working directory, so the database file
            // lands wherever the process is started from; Program creates it before the host runs.
            services.AddDbContext<ApplicationDbContext>(options =>
            { 
                options.UseSqlite("Filename=BranoLin.sqlite3");
                // Maps OpenIddict's entity sets onto the Access* types with Guid keys, the same
                // types AddOpenIdDict hands to its stores.
                options.UseOpenIddict<AccessApplication, AccessAuthorization, AccessScope, AccessToken, Guid>();
            });

            // All five gRPC clients are bound to the ShipApiGrpcAddress setting and the link
            // client to LinkClientAddress; ServiceAddressOptions is bound from the section of the
            // same name.
            services.ConfigureHttpClient<ILanvoTecClientService, LanvoTecClientService>("LinkClientAddress")
                    .ConfigureGrpcClient<AccountClient>("ShipApiGrpcAddress")
                    .ConfigureGrpcClient<Ship.ShipClient>("ShipApiGrpcAddress")
                    .ConfigureGrpcClient<Mail.MailClient>("ShipApiGrpcAddress")
                    .ConfigureGrpcClient<ConfigKeyValueClient>("ShipApiGrpcAddress")
                    .ConfigureGrpcClient<UserActivity.UserActivityClient>("ShipApiGrpcAddress")
                    .Configure<ServiceAddressOptions>(Configuration.GetSection(nameof(ServiceAddressOptions)));

            services.AddQuartz(options =>
            {
                // The in-memory store keeps nothing across restarts, so the jobs and triggers
                // below exist only because they are added again on every start.
                options.UseSimpleTypeLoader();
                options.UseInMemoryStore();

                options.AddJob<GetConfigJob>(opts => opts.WithIdentity(nameof(GetConfigJob)));
                // All three triggers first fire 1 second after startup and then repeat forever at
                // the interval read for each job, so the jobs run independently rather than in a
                // set order.
                options.AddTrigger(opts => opts.ForJob(nameof(GetConfigJob))
                    .WithIdentity(nameof(GetConfigJob) + "-trigger")
                    .StartAt(DateTimeOffset.UtcNow.AddSeconds(1))
                    .WithSimpleSchedule(x => x.WithIntervalInMinutes(GetJobIntervalInMinutesScheduleFromConfiguration<GetConfigJob>(Configuration))
                        .RepeatForever()));


                options.AddJob<SendUserActivityJob>(opts => opts.WithIdentity(nameof(SendUserActivityJob)));
                options.AddTrigger(opts => opts.ForJob(nameof(SendUserActivityJob))
                    .WithIdentity(nameof(SendUserActivityJob) + "-trigger")
                    .StartAt(DateTimeOffset.UtcNow.AddSeconds(1))
                    .WithSimpleSchedule(x => x.WithIntervalInMinutes(GetJobIntervalInMinutesScheduleFromConfiguration<SendUserActivityJob>(Configuration))
                        .RepeatForever()));

                options.AddJob<DeleteHistoricalUserActivityJob>(opts => opts.WithIdentity(nameof(DeleteHistoricalUserActivityJob)));
                options.AddTrigger(opts => opts.ForJob(nameof(DeleteHistoricalUserActivityJob))
                    .WithIdentity(nameof(DeleteHistoricalUserActivityJob) + "-trigger")
                    .StartAt(DateTimeOffset.UtcNow.AddSeconds(1))
                    .WithSimpleSchedule(x => x.WithIntervalInMinutes(GetJobIntervalInMinutesScheduleFromConfiguration<DeleteHistoricalUserActivityJob>(Configuration))
                        .RepeatForever()));
            });

            // Shutdown waits for running jobs, so a job run in progress is not cut off halfway.
            services.AddQuartzHostedService(options => options.WaitForJobsToComplete = true);

            services.AddGrpc();

            services.AddTransient<IConfigurationService, ConfigurationService>();

            services.AddActivityAuditService(Configuration);

            services.AddClientNotification(options =>
            {
                options.ClientName = "GarratoSeafarerOnPrem.Client";
                // GetLinkClientAddress throws if the key is missing; /clientLink is appended as
                // plain text to the configured address.
                options.LanvoTecUrl = GetLinkClientAddress(Configuration) + "/clientLink";
            });

            // Handlers are scanned from this assembly and from the one that holds
            // LanvoTecMessageHandler, so handlers in either are found.
            services.AddMediatR(config => config.RegisterServicesFromAssemblies(System.Reflection.Assembly.GetExecutingAssembly(), typeof(BranoLin.Client.Common.Handlers.LanvoTecMessageHandler).Assembly));

            services.AddPushLogsOnRequestFromServer();
        }

        private static void AddOpenIdDict(IServiceCollection services)
        {
            services.AddOpenIddict()
                .AddCore(options =>
                {
                    options.UseEntityFrameworkCore()
                        .UseDbContext<ApplicationDbContext>()
                        .ReplaceDefaultEntities<AccessApplication, AccessAuthorization, AccessScope, AccessToken, Guid>();

                    // Lets OpenIddict add its pruning job for old tokens and authorizations to the
                    // Quartz scheduler configured in ConfigureServices.
                    options.UseQuartz();
                })
                .AddServer(options =>
                {
                    // The endpoint paths are relative, so with the branches built in Configure
                    // they are reachable both at the root and under /auth.
                    options.SetAuthorizationEndpointUris("connect/authorize")
                           .SetEndSessionEndpointUris("connect/logout")
                           .SetTokenEndpointUris("connect/token")
                           .SetUserInfoEndpointUris("connect/userinfo")
                           .SetIntrospectionEndpointUris("connect/introspect")
                           .SetRevocationEndpointUris("connect/revoke");

                    options.RegisterScopes("email", "profile", "roles");

                    // Four flows are enabled server-wide; which ones a given client may use still
                    // depends on the permissions stored for it, such as those GetConfigJob grants.
                    options.AllowAuthorizationCodeFlow()
                           .AllowRefreshTokenFlow()
                           .AllowPasswordFlow()
                           .AllowClientCredentialsFlow();

                    options.AddDevelopmentEncryptionCertificate()
                           .AddDevelopmentSigningCertificate();

                    // Tokens are protected with ASP.NET Core Data Protection rather than issued as
                    // JWTs; the validation side below reads the same format.
                    options.UseDataProtection();

                    // Access tokens are stored in the token table and clients get only a reference
                    // to them; EnableTokenEntryValidation below checks that stored entry on each
                    // request.
                    options.UseReferenceAccessTokens();

                    // With passthrough, OpenIddict validates authorization, end session, token and
                    // userinfo requests, then hands them to the app's own controllers to build the
                    // response. Status code pages integration lets its errors reach the /error
                    // page, where ErrorController reads them, and plain HTTP is accepted.
                    options.UseAspNetCore()
                           .EnableAuthorizationEndpointPassthrough()
                           .EnableEndSessionEndpointPassthrough()
                           .EnableTokenEndpointPassthrough()
                           .EnableUserInfoEndpointPassthrough()
                           .EnableStatusCodePagesIntegration()
                           .DisableTransportSecurityRequirement();

                    // The built-in redirect URI check is replaced by
                    // ValidateThirdPartyClientRedirectUri, resolved per request scope. It takes
                    // the same order so it runs at the same point, and like the handler it
                    // replaces it is skipped in degraded mode.
                    options.RemoveEventHandler(OpenIddictServerHandlers.Authentication.ValidateClientRedirectUri.Descriptor);
                    options.AddEventHandler<OpenIddictServerEvents.ValidateAuthorizationRequestContext>(builder =>
                    {
                        builder
                            .AddFilter<OpenIddictServerHandlerFilters.RequireDegradedModeDisabled>()
                            .UseScopedHandler<ValidateThirdPartyClientRedirectUri>()
                            .SetOrder(OpenIddictServerHandlers.Authentication.ValidateClientRedirectUri.Descriptor.Order);
                    });

                    // Both post-logout redirect URI checks are removed. An inline handler at the
                    // parameter check's order calls SkipRequest, so OpenIddict stops handling
                    // every end session request there and leaves it to the rest of the pipeline.
                    options.RemoveEventHandler(OpenIddictServerHandlers.Session.ValidatePostLogoutRedirectUriParameter.Descriptor);
                    options.RemoveEventHandler(OpenIddictServerHandlers.Session.ValidateClientPostLogoutRedirectUri.Descriptor);
                    options.AddEventHandler<OpenIddictServerEvents.ValidateEndSessionRequestContext>(builder =>
                    {
                        builder.UseInlineHandler(context =>
                        {
                            context.SkipRequest();
                            return new ValueTask();
                        });
                        builder.SetOrder(OpenIddictServerHandlers.Session.ValidatePostLogoutRedirectUriParameter.Descriptor.Order);
                    });
                })
                .AddValidation(options =>
                {
                    // Validation uses the server in this same app, so tokens are checked locally
                    // without discovery or remote introspection.
                    options.UseLocalServer();
                    options.EnableTokenEntryValidation();
                    options.UseAspNetCore();
                    options.UseDataProtection();
                });
        }

        // This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
        public void Configure(IApplicationBuilder outerApp, IWebHostEnvironment env)
        {
            // The whole pipeline is built twice. Requests under /auth take the first branch with
            // the prefix moved to PathBase, and the empty path catches everything else; for
            // example /auth/connect/token reaches the endpoints as /connect/token.
            foreach (var path in new string[] { "/auth", string.Empty })
            {
                outerApp.Map(path, builder =>
                {
                    if (env.IsDevelopment())
                    {
                        builder.UseDeveloperExceptionPage();
                    }
                    else
                    {
                        // Error status codes re-run the request at /error, where ErrorController
                        // shows any OpenIddict error; under /auth that path is taken relative to
                        // /auth.
                        builder.UseStatusCodePagesWithReExecute("/error");
                    }

                    builder.UseStaticFiles();

                    // Any origin may call, as external clients rely on it, but without credentials, so a
                    // foreign page cannot act with the user's cookie.
                    builder.UseCors(o => o.AllowAnyOrigin().AllowAnyHeader().AllowAnyMethod());

                    // Authentication and authorization sit between routing and endpoints so the
                    // endpoint is already chosen and the user is set before the endpoint runs.
                    builder.UseRouting();
                    builder.UseAuthentication();
                    builder.UseAuthorization();

                    builder.UseEndpoints(endpoints =>
                    {
                        endpoints.MapControllers();
                        endpoints.MapDefaultControllerRoute();
                        endpoints.MapRazorPages();
                        endpoints.MapGrpcService<UserActivityBaseImpl>();
                    });
                });
            }
        }
        
        /// <summary>
        /// Reads the "&lt;JobName&gt;Options" section, for example "SendUserActivityJobOptions"; a
        /// missing section falls back to the shared default interval.
        /// </summary>
        private static int GetJobIntervalInMinutesScheduleFromConfiguration<T>(IConfiguration configuration)
        {
            return configuration.GetSection(typeof(T).Name + "Options").Get<ScheduledWorkerJobOptions>()?.IntervalInMinutes ?? ScheduledWorkerJobOptions.Default.IntervalInMinutes;
        }

        /// <summary>
        /// Only a missing key throws; an empty string passes through, and the notification URL then
        /// becomes "/clientLink" alone.
        /// </summary>
        private static string GetLinkClientAddress(IConfiguration configuration)
        {
            var linkClientAddress = configuration["ServiceAddressOptions:LinkClientAddress"];

            if (linkClientAddress == null)
            {
                throw new ArgumentNullException(nameof(linkClientAddress), "The uri for LanvoTec client is not set.");
            }

            return linkClientAddress;
        }
    }
}

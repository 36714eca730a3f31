/*
 * Builds and runs a Windows-service host that provisions accounts on a schedule, backed by a local
 * SQLite database. In ConfigureServices it registers gRPC, the EF Core provisioning context with
 * an auditing interceptor, and a Quartz scheduler. Quartz runs three jobs on staggered start
 * times, with intervals read from configuration. It also registers an HTTP client, client
 * notification and MediatR handlers from two assemblies. Logging writes plain and JSON files under
 * the executable's folder. After the host is built, the working directory is moved to the
 * executable's folder, the database is migrated, and only then does the host start running jobs.
 */
using System.Reflection;
using LanvoTec.ClientNotification;
using LanvoTec.Serilog;
using LanvoTec.Services.DigitalPlaformClient;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.Configuration;
using Access.Client.Shared.Account;
using BranoLin.Client.Common.Services;
using BranoLin.Client.Worker.Service;
using BranoLin.Client.Worker.Service.Db;
using BranoLin.Client.Worker.Service.Db.Interceptors;
using BranoLin.Client.Worker.Service.Jobs;
using ConnectionSuite.Client.Shared.Infrastructure;
using ConnectionSuite.Client.Shared.Extensions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting.WindowsServices;
using MediatR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Quartz;
using System.Diagnostics;
using BranoLin.Client.Common.Configuration;
using BranoLin.Client.Common.Extensions;
var host = Host
    .CreateDefaultBuilder(args)
    .UseWindowsService()
    .ConfigureServices((context, services) =>
    {
        services.AddGrpc();

        // Configuring gRPC client
        services.ConfigureGrpcClient<AccountClient>("ShipApiGrpcAddress")
            .Configure<ServiceAddressOptions>(context.Configuration.GetSection("ServiceAddressOptions"));

        // Scoped lifetime gives each DI scope its own context instance rather than one shared
        // across the whole service.
        services.AddDbContext<BranoLinProvisioningContext>(
            options =>
            {
                // Sensitive data and detailed errors are logged only while a debugger is attached,
                // so a normal service run never logs entity values.
                if (Debugger.IsAttached)
                {
                    options.EnableSensitiveDataLogging();
                    options.EnableDetailedErrors();
                }

                // The data source is a relative file name, so it resolves against the current
                // directory; this is why the directory is changed before migration below.
                options.UseSqlite($"Data Source={ServiceConstants.DatabaseName}");
                options.AddInterceptors(new AuditableEntitySaveChangesInterceptor());
            },
            ServiceLifetime.Scoped);

        // Add Quartz services
        services.AddQuartz(options =>
        {
            options.UseSimpleTypeLoader();

            // Storage that allows simple in-memory state sharing across whole scheduler
            options.UseInMemoryStore();

            // Job identities are the class names, which the triggers below refer to through
            // ForJob.
            options.AddJob<GetConfigJob>(opts => opts.WithIdentity(nameof(GetConfigJob)));
            options.AddJob<AdProvisionJob>(opts => opts.WithIdentity(nameof(AdProvisionJob)));
            options.AddJob<AdDeprovisionJob>(opts => opts.WithIdentity(nameof(AdDeprovisionJob)));
            
            // The config job fires after one second, ahead of the provisioning jobs at one and two
            // minutes, so configuration can be fetched before provisioning starts.
            options.AddTrigger(opts => opts
                // Start at -> gives us time to complete the configuration
                .ForJob(nameof(GetConfigJob))
                .WithIdentity($"{nameof(GetConfigJob)}-trigger")
                .StartAt(DateTimeOffset.UtcNow.AddSeconds(1))
                .WithSimpleSchedule(x =>
                    x.WithIntervalInMinutes(GetIntervalInMinutesFromConfigFor<GetConfigJob>(context.Configuration))
                        .RepeatForever()));

            // Provisioning starts one minute after startup and then repeats at its configured
            // interval.
            options.AddTrigger(opts => opts
                .ForJob(nameof(AdProvisionJob))
                .WithIdentity($"{nameof(AdProvisionJob)}-trigger")
                .StartAt(DateTimeOffset.UtcNow.AddMinutes(1))
                .WithSimpleSchedule(x =>
                    x.WithIntervalInMinutes(GetIntervalInMinutesFromConfigFor<AdProvisionJob>(context.Configuration))
                        .RepeatForever()));

            // Deprovisioning starts a minute after provisioning, so on the first cycle the two
            // jobs do not start at the same moment.
            options.AddTrigger(opts => opts
                .ForJob(nameof(AdDeprovisionJob))
                .WithIdentity($"{nameof(AdDeprovisionJob)}-trigger")
                .StartAt(DateTimeOffset.UtcNow.AddMinutes(2))
                .WithSimpleSchedule(x =>
                    x.WithIntervalInMinutes(GetIntervalInMinutesFromConfigFor<AdDeprovisionJob>(context.Configuration))
                        .RepeatForever()));

            // The failure listener is attached to jobs in every group, so it sees all three jobs
            // registered above.
            options.AddJobListener<JobFailureHandler>(Quartz.Impl.Matchers.GroupMatcher<JobKey>.AnyGroup());
        });

        // On shutdown the hosted scheduler waits for running jobs to finish instead of
        // interrupting them.
        services.AddQuartzHostedService(q => q.WaitForJobsToComplete = true);

        services.AddTransient<IConfigurationService, ConfigurationService>();

        // register a client communication (link client) which will communicate with LanvoTec
        services.ConfigureHttpClient<ILanvoTecClientService, LanvoTecClientService>("LinkClientAddress");

        services.AddClientNotification(options =>
        {
            options.ClientName = "GarratoSeafarerOnPrem.Client";
            // GetLinkClientAddress throws when the address is not configured, so a missing setting
            // stops the host while services are being configured; otherwise the URL is the
            // configured address followed by "/clientLink".
            options.LanvoTecUrl =
                $"{GetLinkClientAddress(context.Configuration)}/clientLink";
        });

        // Add MediatR
        services.AddMediatR(config => config.RegisterServicesFromAssemblies(Assembly.GetExecutingAssembly(), typeof(BranoLin.Client.Common.Handlers.LanvoTecMessageHandler).Assembly));
    })
    .UseLanvoTecLogging(config =>
    {
        // Log paths are built from the executable's folder rather than the working directory,
        // which still differs from it while the host is being built.
        var logDirectory = Path.Combine(GetExecutingDirectoryName(), "logs");
        config.FileLoggingEnabled = true;
        config.FileLoggingFormat = Path.Combine(logDirectory, "Access-Client-Worker-.log");
        // Log files are kept for 31 days.
        config.FileLoggingRetainDays = 31;
        config.JsonFileLoggingEnabled = true;
        config.JsonFileLoggingFormat = Path.Combine(GetExecutingDirectoryName(), Path.Combine("logs", "json"),
            "Access-Client-Worker-.log");
        // Grpc and Quartz namespaces log only at Warning and above, which keeps scheduler and
        // transport chatter out of the files.
        config.NamespaceFilters.Add("Grpc", Serilog.Events.LogEventLevel.Warning);
        config.NamespaceFilters.Add("Quartz", Serilog.Events.LogEventLevel.Warning);
    })
    .Build();

// set current working directory to the executable directory
Directory.SetCurrentDirectory(GetExecutingDirectoryName());

// Migration runs after the working directory change, so the relative SQLite file lands next to the
// executable, and before Run, so jobs start against the current schema.
await host.MigrateDbContext<BranoLinProvisioningContext>();

host.Run();


// Reads the section named after the job type plus "Options"; for GetConfigJob that is
// "GetConfigJobOptions", whose IntervalInMinutes value sets the repeat interval.
static int GetIntervalInMinutesFromConfigFor<T>(IConfiguration configuration)
{
    var options = configuration
        .GetSection($"{typeof(T).Name}Options")
        .Get<ScheduledWorkerJobOptions>();
    
    // A missing section makes Get return null, and the shared default interval is then used.
    return options?.IntervalInMinutes ?? ScheduledWorkerJobOptions.Default.IntervalInMinutes;
}

static string GetLinkClientAddress(IConfiguration configuration)
{
    var linkClientAddress = configuration["ServiceAddressOptions:LinkClientAddress"];

    // Only a missing key (null) throws here; an empty string is returned as is.
    if (linkClientAddress == null)
    {
        throw new ArgumentNullException(nameof(linkClientAddress), 
            "The uri for LanvoTec client is not set.");
    }
            
    return linkClientAddress;
}

// Find the folder path of the executable itself when installed as a service
static string GetExecutingDirectoryName()
{
    // if not published as a service, just return current directory
    if (!WindowsServiceHelpers.IsWindowsService())
        return Directory.GetCurrentDirectory();
    // If MainModule is null, GetDirectoryName receives null and returns null, which triggers the
    // exception below.
    var pathToExe = Process.GetCurrentProcess().MainModule?.FileName;
    return Path.GetDirectoryName(pathToExe) ?? throw new Exception("Could not get directory where this service is running");
}

// Stand-in for OpenIddict.Quartz (not served here): UseQuartz() registers a Quartz job that prunes
// the tokens and authorizations that are no longer valid, as that package does, through the
// OpenIddict managers.
using Microsoft.Extensions.DependencyInjection;
using OpenIddict.Abstractions;
using Quartz;

namespace Microsoft.Extensions.DependencyInjection
{
    public static class OpenIddictQuartzExtensions
    {
        /// <summary>Prunes every hour, starting two minutes after the start; Quartz itself is the host's.</summary>
        public static OpenIddictCoreBuilder UseQuartz(this OpenIddictCoreBuilder builder)
        {
            builder.Services.AddQuartz(options =>
            {
                options.AddJob<OpenIddict.Quartz.OpenIddictQuartzJob>(job => job.WithIdentity(OpenIddict.Quartz.OpenIddictQuartzJob.Identity).StoreDurably());
                options.AddTrigger(trigger => trigger.ForJob(OpenIddict.Quartz.OpenIddictQuartzJob.Identity)
                    .WithSimpleSchedule(schedule => schedule.WithIntervalInHours(1).RepeatForever())
                    .StartAt(DateTimeOffset.UtcNow.AddMinutes(2)));
            });
            return builder;
        }
    }
}

namespace OpenIddict.Quartz
{
    [DisallowConcurrentExecution]
    public class OpenIddictQuartzJob(IOpenIddictTokenManager tokens, IOpenIddictAuthorizationManager authorizations) : IJob
    {
        public static readonly JobKey Identity = new("OpenIddict.Quartz.OpenIddictQuartzJob", "OpenIddict");

        /// <summary>Tokens and authorizations created more than 14 days ago and no longer valid go.</summary>
        public async Task Execute(IJobExecutionContext context)
        {
            var threshold = DateTimeOffset.UtcNow.AddDays(-14);
            await tokens.PruneAsync(threshold, context.CancellationToken);
            await authorizations.PruneAsync(threshold, context.CancellationToken);
        }
    }
}

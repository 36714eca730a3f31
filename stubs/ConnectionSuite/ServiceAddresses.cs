// Stand-in for the maker's ConnectionSuite.Client.Shared: the addresses of the link client and the
// ship API, and the registration of their typed clients on those addresses.
using ConnectionSuite.Client.Shared.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace ConnectionSuite.Client.Shared.Infrastructure
{
    public class ServiceAddressOptions
    {
        public string LinkClientAddress { get; set; } = "";
        public string ShipApiGrpcAddress { get; set; } = "";
    }
}

namespace ConnectionSuite.Client.Shared.Extensions
{
    public static class ServiceCollectionExtensions
    {
        /// <summary>A gRPC client on the ServiceAddressOptions address named by addressProperty.</summary>
        public static IServiceCollection ConfigureGrpcClient<TClient>(this IServiceCollection services, string addressProperty) where TClient : class
        {
            services.AddGrpcClient<TClient>((provider, options) => options.Address = Address(provider, addressProperty));
            return services;
        }

        /// <summary>A typed HTTP client on the ServiceAddressOptions address named by addressProperty.</summary>
        public static IServiceCollection ConfigureHttpClient<TClient, TImplementation>(this IServiceCollection services, string addressProperty)
            where TClient : class where TImplementation : class, TClient
        {
            services.AddHttpClient<TClient, TImplementation>((provider, client) => client.BaseAddress = Address(provider, addressProperty));
            return services;
        }

        static Uri Address(IServiceProvider provider, string addressProperty)
        {
            var options = provider.GetRequiredService<IOptions<ServiceAddressOptions>>().Value;
            var address = typeof(ServiceAddressOptions).GetProperty(addressProperty)?.GetValue(options) as string;
            return new Uri(address ?? throw new ArgumentException($"No ServiceAddressOptions.{addressProperty}."));
        }
    }
}

// Stand-in for the maker's LanvoTec.RunAsService, LanvoTec.Utils, LanvoTec.Middlewares and
// LanvoTec.Handlers libraries.
using System.Net.Http.Headers;
using System.Reflection;
using LanvoTec.Services.DigitalPlaformClient;
using LanvoTec.Utils;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace LanvoTec.Utils
{
    public class ServiceInfo
    {
        public string Name { get; set; } = "";
        public string Version { get; set; } = "";
    }

    public static class ServiceInfoHelper
    {
        public static ServiceInfo GetServiceInfo(string name, Assembly assembly)
        {
            return new ServiceInfo { Name = name, Version = assembly.GetName().Version?.ToString() ?? "" };
        }
    }
}

namespace LanvoTec.RunAsService
{
    public static class RunAsServiceExtensions
    {
        /// <summary>Runs the host as a Windows service under the service's name.</summary>
        public static Task RunServiceAsync(this IHostBuilder hostBuilder, ServiceInfo serviceInfo)
        {
            return hostBuilder.UseWindowsService(options => options.ServiceName = serviceInfo.Name).Build().RunAsync();
        }
    }
}

namespace LanvoTec.Middlewares
{
    public static class ExceptionLoggingMiddlewareExtensions
    {
        /// <summary>Logs an exception thrown further down the pipeline and answers 500.</summary>
        public static IApplicationBuilder UseExceptionLoggingMiddleware(this IApplicationBuilder app)
        {
            var logger = app.ApplicationServices.GetRequiredService<ILoggerFactory>().CreateLogger("LanvoTec.Middlewares");
            return app.Use(async (context, next) =>
            {
                try
                {
                    await next(context);
                }
                catch (Exception e)
                {
                    logger.LogError(e, "Unhandled exception on {Path}", context.Request.Path);
                    context.Response.StatusCode = StatusCodes.Status500InternalServerError;
                }
            });
        }
    }
}

namespace LanvoTec.Handlers
{
    /// <summary>Adds the link token as the Bearer authorization of each request.</summary>
    public class AuthHandler(ILanvoTecClientService clientService) : DelegatingHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await clientService.GetToken(false));
            return await base.SendAsync(request, cancellationToken);
        }
    }
}

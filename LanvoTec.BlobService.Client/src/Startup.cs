/*
 * Sets up services and the request pipeline for the web host. Service setup copies the parsed
 * command-line options into the options system and adds an HTTP client for the platform client
 * service. It also adds client notification, log pushing and MediatR, plus one ServerConfig
 * singleton that is filled later by the ConfigureBlobService hosted service. The pipeline accepts
 * WebSocket requests whose path ServerConfig knows and hands them to the Drapi WebSocket server;
 * all other requests continue down the pipeline.
 */
using System;
using System.Net.WebSockets;
using System.Reflection;
using Garrato.CsUtils.Logging;
using LanvoTec.BlobService.Client.HostedServices;
using LanvoTec.ClientNotification;
using LanvoTec.Handlers;
using LanvoTec.Middlewares;
using LanvoTec.Services.DigitalPlaformClient;
using Garrato.CsUtils.Drapi;
using Garrato.CsUtils.Drapi.Ws;
using MediatR;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace LanvoTec.BlobService.Client
{
    public class Startup
    {
        public IConfiguration Configuration { get; }
        private readonly ALog _log = new(nameof(Startup));

        public Startup(IConfiguration configuration)
        {
            Configuration = configuration;
        }

        public void ConfigureServices(IServiceCollection services)
        {
            services.AddOptions<ApplicationOptions>().Configure(options =>
            {
                var source = Program.ApplicationOptions;
                // Without parsed options the property initializer defaults are kept.
                if (source == null) return;
                options.IsConsoleApplication = source.IsConsoleApplication;
                options.Debug = source.Debug;
                options.BlobTransferUrl = source.BlobTransferUrl;
                options.DeDupStoreUrl = source.DeDupStoreUrl;
                options.DeDupStoreDatabase = source.DeDupStoreDatabase;
            });

            services.AddHttpClient<ILanvoTecClientService, LanvoTecClientService>(httpClient =>
            {
                // A missing LinkClientUrl makes new Uri throw when the client is created.
                httpClient.BaseAddress = new Uri(Configuration["LinkClientUrl"]);
            });

            services.AddClientNotification(options =>
            {
                // Notifications use the same base address as the HTTP client, with /clientLink
                // appended.
                options.LanvoTecUrl = $"{Configuration["LinkClientUrl"]}/clientLink";
                options.ClientName = "LanvoTec.BlobService.Client";
                options.MessageTypes.Add("LanvoTec.BlobService");
            });

            services.AddTransient<AuthHandler>();
            // This service will allow the application to push its log file onto the middleware upon request
            services.AddPushLogsOnRequestFromServer();

            // One instance shared by the hosted service, which adds bindings, and the middleware
            // below, which reads them.
            services.AddSingleton(new ServerConfig());
            services.AddHostedService<ConfigureBlobService>();

            services.AddMediatR(cfg => cfg.RegisterServicesFromAssemblies(Assembly.GetExecutingAssembly()));
        }

        public void Configure(IApplicationBuilder app)
        {
            // Registered first, so it wraps every later middleware.
            app.UseExceptionLoggingMiddleware();
            app.UseRouting();

            var webSocketOptions = new WebSocketOptions
            {
                KeepAliveInterval = TimeSpan.FromSeconds(30)
            };
            // Must come before the custom middleware, which relies on context.WebSockets to detect
            // upgrade requests; pings are sent every 30 seconds.
            app.UseWebSockets(webSocketOptions);

            // Logs the path of every request before routing it.
            app.Use(async (context, next) =>
            {
                _log.LogInformation($"Incoming Connection. Path: {context.Request.Path}.");
                var serverConfig = context.RequestServices.GetRequiredService<ServerConfig>();
                // A path counts only after ConfigureBlobService has bound it, so early WebSocket
                // requests fall through to next.
                if (context.WebSockets.IsWebSocketRequest && serverConfig.IsConfiguredPath(context.Request.Path))
                {
                    await DrapiWsServer.Accept(context, context.RequestAborted);
                }
                else
                {
                    await next();
                }
            });
        }
    }
}

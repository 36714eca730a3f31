using System;
using System.Threading.Tasks;
using Garrato.CsUtils.Drapi;
using Garrato.CsUtils.Drapi.Ws;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Core.Tests
{
    /// <summary>An ASP.NET Core host on 127.0.0.1 that serves Drapi over WebSocket as the programs do.</summary>
    public static class WsHost
    {
        public static async Task<WebApplication> Start(int port, ServerConfig serverConfig)
        {
            var builder = WebApplication.CreateBuilder();
            builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
            builder.Services.AddSingleton(serverConfig);
            // Pooled Drapi connections stay open; stopping need not wait for them.
            builder.Services.Configure<Microsoft.Extensions.Hosting.HostOptions>(o => o.ShutdownTimeout = TimeSpan.FromSeconds(1));
            var app = builder.Build();
            app.UseWebSockets(new WebSocketOptions { KeepAliveInterval = TimeSpan.Zero });
            app.Use(async (context, next) =>
            {
                if (context.WebSockets.IsWebSocketRequest && serverConfig.IsConfiguredPath(context.Request.Path))
                    await DrapiWsServer.Accept(context, context.RequestAborted);
                else
                    await next();
            });
            await app.StartAsync();
            return app;
        }
    }
}

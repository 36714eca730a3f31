/*
 * Sets up the ASP.NET Core host for the dedup store service. ConfigureServices runs first: it sets
 * up console logging and reads settings into an ImplConfig. It may create a DRAPI TCP host, binds
 * the V0 store interface to the configured path, and registers the ServerConfig as a singleton.
 * Configure then adds WebSocket middleware that hands matching upgrades to DrapiWsServer.
 * serverConfigToBuild_ is the state both phases share.
 */
using System;
using System.IO;
using Garrato.CsUtils.Drapi;
using Garrato.CsUtils.Logging;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebSockets;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System.Net;
using System.Threading.Tasks;
using Garrato.CsUtils.Drapi.Tcp;
using Garrato.CsUtils.Drapi.Ws;

namespace BlobTransfer.DeDupStore;

public class DeDupStartup
{
	readonly IConfiguration configuration_;
	private ServerConfig serverConfigToBuild_;
	private DrapiTcpHost drapiTcpHost_;
	private ALog alog_ = new ALog("DeDupStartup");
	
	/// <summary>
	/// The Startup class constructor for Dependency Injection.
	/// </summary>
	/// <param name="configuration"></param>
	public DeDupStartup(IConfiguration configuration)
	{
		configuration_ = configuration;
	}
	
	public void ConfigureServices(IServiceCollection services)
	{
		// ConfigureServices is synchronous, so the async setup calls here and below are blocked
		// on.
		ALogBroker.RegisterConsoleReporterAsync("").GetAwaiter().GetResult();
		ALogBroker.SetLogLevel(ALog.LogLevel.Information);
		ServicePointManager.MaxServicePointIdleTime = Int32.MaxValue;
		
		// Must exist before AddServicesAsync, which adds bindings to it and passes its
		// cancellationToken to the TCP host.
		serverConfigToBuild_ = new ServerConfig();
		
		// If the storage config is missing, nothing gets bound, yet the ServerConfig is still
		// registered.
		AddServicesAsync().GetAwaiter().GetResult();
		
		services.AddSingleton(serverConfigToBuild_);
	}
	
	public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
	{
		//We will have to execute the next middleware request to send a drapi reply
		app.UseRouting();
		
		var webSocketOptions = new WebSocketOptions
		{
			KeepAliveInterval = TimeSpan.FromSeconds(0),
			ReceiveBufferSize = 16 * 1024
		};

		app.UseWebSockets(webSocketOptions);
		app.Use(async (context, next) =>
		{
			// Only WebSocket upgrades on a path bound through BindInterface are served by DRAPI;
			// every other request falls through to the next middleware.
			if (context.WebSockets.IsWebSocketRequest && serverConfigToBuild_.IsConfiguredPath(context.Request.Path))
			{
				await DrapiWsServer.Accept(context, context.RequestAborted);
			}
			else
			{
				await next();
			}
		});
	}

	protected void BindInterface(SkeletonStaticInfo skeletonStaticInfo, Func<ServerImplContext, ImplConfigBase, Task<Interface>> implFactory, string targetPath, ImplConfigBase implConfig = null)
	{
		//Transport Agnostic DRAPI
		serverConfigToBuild_.Add(skeletonStaticInfo, implFactory, targetPath, implConfig);

		//DRAPI TCP
		if (drapiTcpHost_ != null)
		{
			// drapiTcpHost_ is set only when a positive TCP port is configured.
			drapiTcpHost_.BindInterface(skeletonStaticInfo, implFactory, implConfig);
		}
	}
	
	protected async Task AddServicesAsync()
	{
		ImplConfig config = GetConfig(configuration_);
		if(config == null)
		{
			return;
		}

		// GetValue<int> yields 0 when DeDup:TcpPortNo is missing, which leaves TCP off.
		if (config.tcpPort > 0)
		{
			drapiTcpHost_ = await DrapiTcpHost.Create(config.tcpPort, config.tcpAddress, serverConfigToBuild_.cancellationToken);
		}
		
		BindInterface(Ralneren.DeDupStore.StoreSkeleton_V0.GetStaticInfo(), DedupStoreImpl_V0.Factory, config.targetPath, config);
		DedupStoreImpl_V0.StartBackgroundProcess(config);

		if (drapiTcpHost_ != null)
		{
			// Started only after the store interface has been bound above.
			await drapiTcpHost_.StartAsync();
		}
	}
	
	private ImplConfig GetConfig(IConfiguration configuration)
	{
		ImplConfig ret = new ImplConfig();
		ret.targetPath = configuration.GetValue<string>("DeDup:WsPath");
		ret.ddConfig = new Config();
		ret.ddConfig.store = null;

		var mongoConfig = configuration.GetSection("DeDup:Mongo");

		// Mongo wins when both sections exist, because Lite is read only while store is still
		// null.
		if (mongoConfig.Exists())
		{
			ret.ddConfig.store = new Config.MongoChunkStore()
			{
				connectionString = mongoConfig.GetValue<string>("ConnectStr"),
				db = mongoConfig.GetValue<string>("Db"),
			};
		}

		if (ret.ddConfig.store == null)
		{
			var liteConfig = configuration.GetSection("DeDup:Lite");

			if (liteConfig.Exists())
			{
				ret.ddConfig.store = new Config.LiteChunkStore()
				{
					location = liteConfig.GetValue<string>("Location"),
				};
				
				alog_.LogInformation($"Lite:Location: {(ret.ddConfig.store as Config.LiteChunkStore).location}.");
			}
		}

		if (ret.ddConfig.store == null)
		{
			alog_.LogError($"Both DeDup:Mongo and DeDup:Lite storage config is missing. Service is not operational!");
			// Returning null makes AddServicesAsync stop before binding anything or creating a TCP
			// host.
			return null;
		}
		
		ret.tcpPort = configuration.GetValue<int>("DeDup:TcpPortNo");
		ret.tcpAddress = configuration.GetValue<string>("DeDup:TcpLocalAddr");

		alog_.LogInformation($"WsPath: {ret.targetPath}.");
		alog_.LogInformation($"TcpPortNo: {ret.tcpPort}.");
		alog_.LogInformation($"TcpLocalAddress: {ret.tcpAddress}.");
			
		return ret;
	}
}

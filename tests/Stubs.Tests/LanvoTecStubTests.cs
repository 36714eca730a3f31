using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using Core.Tests;
using LanvoTec.ClientNotification;
using LanvoTec.Messages;
using LanvoTec.Middlewares;
using LanvoTec.Serilog;
using LanvoTec.Services.DigitalPlaformClient;
using LanvoTec.Services.DigitalPlaformClient.Dto;
using LinkClient;
using MediatR;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Xunit;

namespace Stubs.Tests
{
    public class TopicHandler : INotificationHandler<LanvoTecNotification>
    {
        public static TaskCompletionSource<string> received = new();
        public Task Handle(LanvoTecNotification notification, CancellationToken cancellationToken)
        {
            received.TrySetResult(notification.Topic);
            return Task.CompletedTask;
        }
    }

    public class LanvoTecStubTests
    {
        static readonly byte[] Key = RandomNumberGenerator.GetBytes(32);

        public static async Task<(WebApplication app, LinkClientServer server, string url)> StartLinkClient(string dataFile = "linkclient-data.json")
        {
            int port = TestUtil.FreePort();
            var url = $"http://127.0.0.1:{port}";
            var (app, server) = await LinkClientServer.StartAsync(new[] { "--urls", url, "--LinkClient:ServerUrl", "https://blob.example:8443", "--LinkClient:EncryptionKey", Convert.ToBase64String(Key), "--LinkClient:DataFile", dataFile });
            return (app, server, url);
        }

        static string TempDir() => Path.Combine(Path.GetTempPath(), "lanvotec" + Guid.NewGuid().ToString("N"));

        [Fact]
        public async Task ClientServiceGetsUrlTokenConfigsAndDecrypts()
        {
            var dataFile = Path.Combine(TempDir(), "data.json");
            Directory.CreateDirectory(Path.GetDirectoryName(dataFile)!);
            File.WriteAllText(dataFile, "{\"configs\": {\"Demo\": {\"answer\": 42}}}");
            var (app, _, url) = await StartLinkClient(dataFile);
            var client = new LanvoTecClientService(new HttpClient { BaseAddress = new Uri(url) });

            Assert.Equal(new Uri("https://blob.example:8443"), await client.GetServerUrl());
            var token = await client.GetToken(false);
            Assert.Equal(token, await client.GetToken(false));
            Assert.NotEqual(token, await client.GetToken(true));
            Assert.Equal(42, (await client.GetConfigs<Dictionary<string, int>>("Demo"))["answer"]);
            var decrypted = await client.DecryptMessage(new EncryptedMessageDto(LinkClientServer.Encrypt(Key, "secret")), default);
            Assert.Equal("secret", decrypted.Message);
            await app.StopAsync();
        }

        [Fact]
        public async Task TopicReachesHandlerAndLogsAreUploadedOnRequest()
        {
            var (app, server, url) = await StartLinkClient();
            var logs = TempDir();
            TopicHandler.received = new();
            using var host = Host.CreateDefaultBuilder()
                .UseLanvoTecLogging(config =>
                {
                    config.FileLoggingEnabled = true;
                    config.FileLoggingFormat = Path.Combine(logs, "Client-.log");
                })
                .ConfigureServices(services =>
                {
                    services.AddMediatR(cfg => cfg.RegisterServicesFromAssemblyContaining<TopicHandler>());
                    services.AddClientNotification(options =>
                    {
                        options.LanvoTecUrl = url + "/clientLink";
                        options.ClientName = "Test.Client";
                        options.MessageTypes.Add("Test.");
                    });
                    services.AddPushLogsOnRequestFromServer();
                })
                .Build();
            await host.StartAsync();
            host.Services.GetRequiredService<ILogger<LanvoTecStubTests>>().LogInformation("a line for the upload");
            await TestUtil.Until(() => server.NumLinks == 1);

            var http = new HttpClient { BaseAddress = new Uri(url) };
            var notOurs = await (await http.PostAsJsonAsync("api/notify", new { topic = "Other.Topic" })).Content.ReadFromJsonAsync<Dictionary<string, int>>();
            Assert.Equal(0, notOurs!["reached"]);
            await http.PostAsJsonAsync("api/notify", new { topic = "Test.ConfigChanged" });
            Assert.Equal("Test.ConfigChanged", await TopicHandler.received.Task.WaitAsync(TimeSpan.FromSeconds(5)));

            await http.PostAsync("api/requestlogs?clientName=Test.Client", null);
            await TestUtil.Until(() => server.UploadedLogs.ContainsKey("Test.Client"));
            var uploaded = server.UploadedLogs["Test.Client"].Single();
            Assert.StartsWith("Client-", uploaded.Key);
            Assert.Contains("a line for the upload", System.Text.Encoding.UTF8.GetString(uploaded.Value));
            await host.StopAsync();
            await app.StopAsync();
        }

        [Fact]
        public async Task LoggingWritesTextAndJsonAndHoldsNamespaceFilter()
        {
            var logs = TempDir();
            using var host = Host.CreateDefaultBuilder()
                .UseLanvoTecLogging(config =>
                {
                    config.FileLoggingEnabled = true;
                    config.FileLoggingFormat = Path.Combine(logs, "App-.log");
                    config.JsonFileLoggingEnabled = true;
                    config.JsonFileLoggingFormat = Path.Combine(logs, "json", "App-.log");
                    config.NamespaceFilters.Add("Noisy", Serilog.Events.LogEventLevel.Warning);
                })
                .Build();
            var factory = host.Services.GetRequiredService<ILoggerFactory>();
            using (Serilog.Context.LogContext.PushProperty("Job", "nightly"))
                factory.CreateLogger("Quiet").LogInformation("kept information");
            factory.CreateLogger("Noisy.Part").LogInformation("dropped information");
            factory.CreateLogger("Noisy.Part").LogWarning("kept warning");
            await Serilog.Log.CloseAndFlushAsync();

            var text = File.ReadAllText(Directory.GetFiles(logs, "App-*.log").Single());
            Assert.Contains("kept information", text);
            Assert.Contains("kept warning", text);
            Assert.DoesNotContain("dropped information", text);
            var json = File.ReadAllText(Directory.GetFiles(Path.Combine(logs, "json"), "App-*.log").Single());
            Assert.Contains("\"Job\":\"nightly\"", json);
        }

        [Fact]
        public async Task ExceptionMiddlewareLogsAndAnswers500()
        {
            var logged = new List<string>();
            var builder = WebApplication.CreateBuilder();
            int port = TestUtil.FreePort();
            builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
            builder.Logging.ClearProviders().AddProvider(new ListLoggerProvider(logged));
            var app = builder.Build();
            app.UseExceptionLoggingMiddleware();
            app.MapGet("/boom", (Func<string>)(() => throw new InvalidOperationException("boom")));
            await app.StartAsync();

            var response = await new HttpClient().GetAsync($"http://127.0.0.1:{port}/boom");
            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            Assert.Contains(logged, line => line.Contains("boom"));
            await app.StopAsync();
        }

        class ListLoggerProvider(List<string> lines) : ILoggerProvider, ILogger
        {
            public ILogger CreateLogger(string categoryName) => this;
            public void Dispose() { }
            public IDisposable BeginScope<TState>(TState state) where TState : notnull => null!;
            public bool IsEnabled(LogLevel logLevel) => true;
            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
            {
                lock (lines)
                    lines.Add(formatter(state, exception) + " " + exception?.Message);
            }
        }
    }
}

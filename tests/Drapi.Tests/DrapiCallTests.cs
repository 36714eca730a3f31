using System;
using System.Threading;
using System.Threading.Tasks;
using Core.Tests;
using Garrato.CsUtils.Drapi;
using Garrato.CsUtils.Drapi.Tcp;
using Garrato.CsUtils.Drapi.Ws;
using Microsoft.AspNetCore.Builder;
using Ralneren.BlobTransfer;
using Xunit;

namespace Drapi.Tests
{
    /// <summary>The generated Sync interface served by the test itself, until the real one is in.</summary>
    public class TestSync : Sync_V0
    {
        public static Guid lastCorrelationId;
        public static TaskCompletionSource detached = new();

        public TestSync(ServerImplContext context) : base(context) { }

        public static Task<Interface> Factory(ServerImplContext context, ImplConfigBase config)
            => Task.FromResult<Interface>(new TestSync(context));

        public override Task<SyncReport> Sync(Guid externalKey)
        {
            var report = new SyncReport { externalKey = externalKey, blobSize = 42, status = SyncReport.Status.Completed };
            Callback.AsyncReport(new SyncReport { externalKey = externalKey, asyncContext = "from server" });
            return Task.FromResult(report);
        }

        public override Task SetCorrelationId(Guid correlationId)
        {
            lastCorrelationId = correlationId;
            return Task.CompletedTask;
        }

        public override Task<bool> DeleteLocalBlob(Guid externalKey, double delayDeleteInDays)
            => throw new DrapiServerException("no blob " + externalKey);

        public override Task OnInterfaceDetach()
        {
            detached.TrySetResult();
            return Task.CompletedTask;
        }

        public override Task<string> GetDeDupStore() => throw new NotImplementedException();
        public override Task<string> SyncAsync(Guid externalKey) => throw new NotImplementedException();
        public override Task CancelSync(string asyncContext) => throw new NotImplementedException();
        public override Task<SyncReport> Sync(Guid externalKey, int timeBeforeGiveUp) => throw new NotImplementedException();
        public override Task<bool> DeleteRemoteBlob(Guid externalKey, double delayDeleteInDays) => throw new NotImplementedException();
        public override Task<bool> CheckDeDupConnection() => throw new NotImplementedException();
        public override Task<bool> CheckRemoteConnection() => throw new NotImplementedException();
    }

    public class DrapiCallTests
    {
        [Theory]
        [InlineData("ws")]
        [InlineData("tcp")]
        public async Task ProxyCallsSkeleton(string transport)
        {
            int port = TestUtil.FreePort();
            WebApplication app = null;
            DrapiTcpHost tcpHost = null;
            string url;
            NetClient client;
            if (transport == "ws")
            {
                var serverConfig = new ServerConfig();
                serverConfig.Add(SyncSkeleton_V0.GetStaticInfo(), TestSync.Factory, "/drapi/sync");
                app = await WsHost.Start(port, serverConfig);
                url = $"ws://127.0.0.1:{port}/drapi/sync";
                client = new DrapiWsClient(_ => Task.FromResult("token"));
            }
            else
            {
                tcpHost = await DrapiTcpHost.Create(port, "127.0.0.1");
                Assert.True(tcpHost.BindInterface(SyncSkeleton_V0.GetStaticInfo(), TestSync.Factory, null));
                Assert.True(await tcpHost.StartAsync());
                url = $"tcp://127.0.0.1:{port}";
                client = new DrapiTcpClient();
            }

            try
            {
                TestSync.detached = new TaskCompletionSource();
                var proxy = await SyncProxy_V0.CreateAsync(client, url);
                Assert.True(proxy.IsConnected());
                Assert.True(await proxy._Verify());

                var callback = new TaskCompletionSource<Sync_V0.SyncReport>();
                proxy.CallbackImpl.AsyncReport = r => callback.TrySetResult(r);
                var key = Guid.NewGuid();
                var report = await proxy.Sync(key);
                Assert.Equal(key, report.externalKey);
                Assert.Equal(42, report.blobSize);
                Assert.Equal(Sync_V0.SyncReport.Status.Completed, report.status);
                var pushed = await callback.Task.WaitAsync(TimeSpan.FromSeconds(5));
                Assert.Equal("from server", pushed.asyncContext);

                var correlation = Guid.NewGuid();
                await proxy.SetCorrelationId(correlation);
                Assert.Equal(correlation, TestSync.lastCorrelationId);

                await proxy.DisConnectAsync();
                await TestSync.detached.Task.WaitAsync(TimeSpan.FromSeconds(5));
                Assert.False(proxy.IsConnected());

                var second = await SyncProxy_V0.CreateAsync(transport == "ws" ? new DrapiWsClient() : new DrapiTcpClient(), url);
                var ex = await Assert.ThrowsAsync<DrapiServerException>(() => second.DeleteLocalBlob(key, 0));
                Assert.Contains("no blob " + key, ex.Message);
            }
            finally
            {
                if (app != null)
                    await app.StopAsync();
                if (tcpHost != null)
                    await tcpHost.StopAsync();
            }
        }

        [Fact]
        public async Task ConnectToUnservedPathFails()
        {
            int port = TestUtil.FreePort();
            var serverConfig = new ServerConfig();
            serverConfig.Add(SyncSkeleton_V0.GetStaticInfo(), TestSync.Factory, "/drapi/sync");
            var app = await WsHost.Start(port, serverConfig);
            try
            {
                Assert.Null(await SyncProxy_V0.CreateAsync(new DrapiWsClient(), $"ws://127.0.0.1:{port}/nobody"));
                Assert.Null(await SyncProxy_V0.CreateAsync(new DrapiTcpClient(), $"tcp://127.0.0.1:{TestUtil.FreePort()}"));
            }
            finally
            {
                await app.StopAsync();
            }
        }
    }
}

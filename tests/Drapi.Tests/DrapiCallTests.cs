/*
 * Tests the Drapi call layer through the Sync interface, served by its real implementation with no
 * remote peer. A SyncProxy_V0 connects over WebSocket through WsHost or over raw TCP through
 * DrapiTcpHost, verifies the interface, makes calls and disconnects. Since no peer is configured,
 * SyncAsync fails on the server and comes back as a DrapiServerException. Other tests cover the
 * byte order of a protocol version 1 frame, one path serving two interface versions, a malformed
 * address reported as NetworkError, and null proxies for an unserved path or port.
 */
using System;
using System.Threading.Tasks;
using BlobTransfer;
using Core.Tests;
using Garrato.CsUtils.Drapi;
using Garrato.CsUtils.Drapi.Net;
using Garrato.CsUtils.Drapi.Tcp;
using Garrato.CsUtils.Drapi.Ws;
using Microsoft.AspNetCore.Builder;
using Ralneren.BlobTransfer;
using Xunit;

namespace Drapi.Tests
{
    public class DrapiCallTests
    {
        /// <summary>The real Sync implementation, bound as the blob service program binds it, here with no remote peer.</summary>
        static SyncServerConfig Config() => new SyncServerConfig
        {
            targetPath = "/drapi/sync",
            ddConnection = $"ws://127.0.0.1:{TestUtil.FreePort()}/ws/dedupstore",
            remoteConnection = "",
        };

        [Theory]
        [InlineData("ws")]
        [InlineData("tcp")]
        public async Task ProxyCallsSkeleton(string transport)
        {
            int port = TestUtil.FreePort();
            // Exactly one of app and tcpHost gets set, and the finally block stops whichever one
            // it is.
            WebApplication app = null;
            DrapiTcpHost tcpHost = null;
            string url;
            NetClient client;
            if (transport == "ws")
            {
                var serverConfig = new ServerConfig();
                serverConfig.Add(SyncSkeleton_V0.GetStaticInfo(), SyncImpl_V0.Factory, "/drapi/sync", Config());
                app = await WsHost.Start(port, serverConfig);
                url = $"ws://127.0.0.1:{port}/drapi/sync";
                // The WebSocket client takes a token provider; the TCP client is built without
                // one.
                client = new DrapiWsClient(_ => Task.FromResult("token"));
            }
            else
            {
                tcpHost = await DrapiTcpHost.Create(port, "127.0.0.1");
                // On TCP the interface is bound to the host before StartAsync, and each step
                // reports success as a bool.
                Assert.True(tcpHost.BindInterface(SyncSkeleton_V0.GetStaticInfo(), SyncImpl_V0.Factory, Config()));
                Assert.True(await tcpHost.StartAsync());
                url = $"tcp://127.0.0.1:{port}";
                client = new DrapiTcpClient();
            }

            try
            {
                var proxy = await SyncProxy_V0.CreateAsync(client, url);
                Assert.True(proxy.IsConnected());
                Assert.True(await proxy._Verify());

                // A void call, and a server exception that arrives as one.
                await proxy.SetCorrelationId(Guid.NewGuid());
                // The exception is raised inside SyncAsync on the server and surfaces on the proxy
                // as DrapiServerException, carrying the server's message text.
                var ex = await Assert.ThrowsAsync<DrapiServerException>(() => proxy.SyncAsync(Guid.NewGuid()));
                Assert.Contains("Config is missing", ex.Message);

                await proxy.DisConnectAsync();
                Assert.False(proxy.IsConnected());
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
        public async Task AVersionOneFrameReadsInItsOwnByteOrder()
        {
            // The frame is written at protocol version 1 and read back from the start of the same
            // stream. Getting interfaceNo 7 and version 3 back shows the writer and the reader
            // agree on that version's byte order.
            var sent = new ToServerMessage(MessageType.Call);
            sent.SetProtocolVersion(1);
            sent.endPoint.interfaceNo = 7;
            sent.endPoint.version = 3;
            using var frame = new System.IO.MemoryStream();
            await frame.WriteServerMessage(sent, 0);
            frame.Position = 0;
            await foreach (var read in frame.ReadServerMessageAsync(default))
            {
                Assert.Equal(7, read.endPoint.interfaceNo);
                Assert.Equal(3, read.endPoint.version);
                // Only the first frame matters, so the loop is left at once.
                break;
            }
        }

        [Fact]
        public async Task APathServesEveryVersionAddedToItAndABadAddressGivesANetworkError()
        {
            int port = TestUtil.FreePort();
            var serverConfig = new ServerConfig();
            serverConfig.Add(SyncSkeleton_V0.GetStaticInfo(), SyncImpl_V0.Factory, "/drapi/sync", Config());
            // The same static info with its version raised by one is registered on the same path
            // with the same factory. The path then carries two versions, and the version-0 proxy
            // must still verify.
            var next = SyncSkeleton_V0.GetStaticInfo();
            next.version++;
            serverConfig.Add(next, SyncImpl_V0.Factory, "/drapi/sync", Config());
            var app = await WsHost.Start(port, serverConfig);
            try
            {
                var proxy = await SyncProxy_V0.CreateAsync(new DrapiWsClient(), $"ws://127.0.0.1:{port}/drapi/sync");
                Assert.True(await proxy._Verify());
                await proxy.DisConnectAsync();
            }
            finally
            {
                await app.StopAsync();
            }

            var events = new Garrato.CsUtils.Actor.Address(5);
            // The malformed address makes StartAsync return false and post a NetworkError to
            // events, which the test expects within a second.
            Assert.False(await new DrapiWsClient().StartAsync(events, "not an address"));
            Assert.IsType<NetworkError>(await events.WaitAsync(1000));
        }

        [Fact]
        public async Task ConnectToUnservedPathFails()
        {
            int port = TestUtil.FreePort();
            var serverConfig = new ServerConfig();
            serverConfig.Add(SyncSkeleton_V0.GetStaticInfo(), SyncImpl_V0.Factory, "/drapi/sync", Config());
            var app = await WsHost.Start(port, serverConfig);
            try
            {
                // A WebSocket path nobody serves and a TCP port nobody listens on both give a null
                // proxy rather than an exception.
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

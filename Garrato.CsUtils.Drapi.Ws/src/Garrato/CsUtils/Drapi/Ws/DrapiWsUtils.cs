using System;
using System.IO.Pipelines;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using Garrato.CsUtils.Actor;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core.Features;

namespace Garrato.CsUtils.Drapi.Ws
{
    /// <summary>
    /// Gives the bearer token for a WebSocket connect; forceRefresh asks for a new one.
    /// </summary>
    public delegate Task<string> BearerTokenDelegate(bool forceRefresh);

    /// <summary>
    /// Reads Drapi frames from a WebSocket and posts each message to its owner: ToServerMessages
    /// on the server side, ToClientMessages on the client side.
    /// </summary>
    public class DrapiWsUtils
    {
        /// <summary>
        /// Posted to the owner when reading ends.
        /// </summary>
        public class ReadErrorMessage : Message
        {
            public string errMsg = "";
            public bool remoteClosedConnection;
        }

        private readonly Address owner_;
        private readonly bool isServer_;

        public DrapiWsUtils(Address owner, bool isServer)
        {
            owner_ = owner;
            isServer_ = isServer;
        }

        /// <summary>
        /// Long calls may leave a connection without traffic for a while; Kestrel must not close
        /// it for a low data rate.
        /// </summary>
        public static void AvoidKestrelClose(HttpContext context)
        {
            var requestRate = context.Features.Get<IHttpMinRequestBodyDataRateFeature>();
            if (requestRate != null)
                requestRate.MinDataRate = null;
            var responseRate = context.Features.Get<IHttpMinResponseDataRateFeature>();
            if (responseRate != null)
                responseRate.MinDataRate = null;
        }

        /// <summary>
        /// Runs until the socket closes, fails or ct is cancelled; true when the peer closed it
        /// or the read was cancelled.
        /// </summary>
        public async Task<bool> ReadMessageAsync(WebSocket ws, CancellationToken ct)
        {
            var pipe = new Pipe();
            var filler = FillPipeAsync(ws, pipe.Writer, ct);
            var error = new ReadErrorMessage();
            try
            {
                var stream = pipe.Reader.AsStream();
                if (isServer_)
                {
                    await foreach (var msg in stream.ReadServerMessageAsync(ct))
                        await owner_.SendAsync(msg);
                }
                else
                {
                    await foreach (var msg in stream.ReadClientMessageAsync(ct))
                        await owner_.SendAsync(msg);
                }
            }
            catch (Exception e)
            {
                error.errMsg = e.Message;
            }
            await pipe.Reader.CompleteAsync();

            bool closedOrCancelled = await filler || ct.IsCancellationRequested;
            error.remoteClosedConnection = closedOrCancelled;
            if (error.errMsg.Length == 0 || closedOrCancelled)
                error.errMsg = "WebSocket closed. State: " + ws.State;
            owner_.Send(error);
            return closedOrCancelled;
        }

        /// <summary>
        /// Copies what the socket receives into the pipe; true when the peer sent a close.
        /// </summary>
        private static async Task<bool> FillPipeAsync(WebSocket ws, PipeWriter writer, CancellationToken ct)
        {
            try
            {
                while (true)
                {
                    var memory = writer.GetMemory(4096);
                    var result = await ws.ReceiveAsync(memory, ct);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        await writer.CompleteAsync();
                        return true;
                    }
                    writer.Advance(result.Count);
                    var flush = await writer.FlushAsync(ct);
                    if (flush.IsCompleted)
                        break;
                }
                await writer.CompleteAsync();
            }
            catch (Exception e)
            {
                await writer.CompleteAsync(e);
                if (e is WebSocketException wse && wse.WebSocketErrorCode == WebSocketError.ConnectionClosedPrematurely)
                    return true;
            }
            return false;
        }
    }

    public static class PipeReaderExtensions
    {
        /// <summary>
        /// Sends what is written to the pipe, up to its completion, as one binary WebSocket message.
        /// </summary>
        public static async Task<bool> WritePipeToSocket(this PipeReader reader, WebSocket ws, CancellationToken ct)
        {
            try
            {
                while (true)
                {
                    var result = await reader.ReadAsync(ct);
                    if (result.IsCompleted)
                    {
                        var frame = System.Buffers.BuffersExtensions.ToArray(result.Buffer);
                        reader.AdvanceTo(result.Buffer.End);
                        await ws.SendAsync(frame, WebSocketMessageType.Binary, true, ct);
                        break;
                    }
                    reader.AdvanceTo(result.Buffer.Start, result.Buffer.End);
                }
                await reader.CompleteAsync();
                return true;
            }
            catch (Exception e)
            {
                await reader.CompleteAsync(e);
                return false;
            }
        }
    }
}

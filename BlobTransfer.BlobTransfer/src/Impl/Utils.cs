/*
 * Opens a remote proxy over a WebSocket client when the connection string is a ws or wss URI. Any
 * other scheme returns null, and callers treat that as a failed connection.
 */
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;

using Garrato.CsUtils.Drapi.Ws;
using Garrato.CsUtils.Logging;
using Ralneren.BlobTransfer;

#pragma warning disable CS8602 // Dereferencing null!
#pragma warning disable CS8600 // Converting nul to not nullable!
#pragma warning disable CS8604

namespace BlobTransfer.Impl;
public static class Utils
{
    public static async Task<RemoteProxy_V0?> ConnectToRemote(string connectStr, BearerTokenDelegate tokenFunc, CancellationToken ct = default)
    {
        // new Uri throws UriFormatException for a string that is not a valid absolute URI. For
        // example, an http URI parses but gets null back from this method.
        Uri uri = new Uri(connectStr);
        if ((uri.Scheme == "ws") || (uri.Scheme == "wss"))
        {
            // Connect over WebSocket
            var client = new DrapiWsClient(tokenFunc, default);

            return await RemoteProxy_V0.CreateAsync(client, connectStr, ct);
        }

        // Won't connect
        return null;
    }
}

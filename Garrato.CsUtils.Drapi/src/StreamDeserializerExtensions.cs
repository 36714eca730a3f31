/*
 * Turns a byte stream into a lazy async sequence of messages, one frame per iteration, for both
 * the server-bound and client-bound directions. Each frame starts with a '>' marker, a version
 * byte that picks the byte order for every later integer, and a fixed endpoint header, then an
 * optional parameter block. Brotli-compressed parameters are expanded into pooled buffers by
 * BrotliDeCompress. The resulting DisposableArraySegment returns its buffer to SharedArrayPool
 * when disposed.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Text;
using System.Buffers;
using System.Runtime.CompilerServices;
using Garrato.CsUtils.Common;
using Garrato.CsUtils.Drapi.Net;
using Garrato.CsUtils.Logging;
using System.IO;
using System.Threading;

namespace Garrato.CsUtils.Drapi
{
  public static class StreamDeserializerExtensions
  {
    /// <summary>Largest parameter block that compressed parameters may expand to.</summary>
    public const int MaxDeCompressedSize = 256 * 1024 * 1024;

    /// <summary>
    /// Decompresses the whole input into a pooled buffer, doubling the buffer until it fits. For a
    /// 100-byte input the tries are 330, 660, 1320 bytes and so on. The size is capped at
    /// MaxDeCompressedSize, and a further too-small result at the cap throws.
    /// </summary>
    private static DisposableArraySegment<byte> BrotliDeCompress(DisposableArraySegment<byte> segment)
    {
      // Given the inflation factor, we don't need this to loop millions of times to find an acceptable result size.
      int outSize = (segment.Count + 10) * 3;

      var result = OperationStatus.DestinationTooSmall;

      while (result == OperationStatus.DestinationTooSmall) {
        byte[] resultArr = SharedArrayPool<byte>.Rent(outSize);
        // A fresh decoder per try makes each attempt restart from the first compressed byte
        // instead of resuming a partial decode.
        BrotliDecoder decoder = new BrotliDecoder();
        result = decoder.Decompress(segment.AsSpan(), resultArr, out _, out int outputLength);

        // OK Decompressed into resultArr, resultArr may be larger that resulting number of bytes, but posistion 
        // outputLength has the actual length.
        if (result == OperationStatus.Done) {
          // Ownership of the rented buffer passes to the caller, whose Dispose returns it to the
          // pool.
          return new DisposableArraySegment<byte>(resultArr, 0, outputLength, () => {
            SharedArrayPool<byte>.Return(resultArr);
          });
        }

        // Did not fit in resultArr, so have to loop again, but first return the resultArr. 
        if (result == OperationStatus.DestinationTooSmall) {
          // The undersized buffer goes back to the pool before a larger one is rented, so only one
          // buffer is held per try.
          SharedArrayPool<byte>.Return(resultArr);
          // The output may grow no further than MaxDeCompressedSize.
          if (outSize >= MaxDeCompressedSize)
            throw new DrapiComException($"Deserialize: Brotli data expands beyond {MaxDeCompressedSize} bytes.");
          // Doubling in long avoids int overflow near the cap; for example 200 MiB doubles to 400
          // MiB and is clamped to 256 MiB.
          outSize = (int)Math.Min((long)outSize * 2, MaxDeCompressedSize);
          continue;
        }

        // Something Wrong!
        SharedArrayPool<byte>.Return(resultArr);
        // Any status other than Done or DestinationTooSmall, such as invalid data, ends decoding
        // here after the buffer is returned.
        throw new InvalidOperationException($"An error occured while decrompressing brottli data: {result}");
      }

      return null;
    }

    /// <summary>
    /// Copies length bytes starting at pos into a rented array; disposing the result returns that
    /// array to the pool.
    /// </summary>
    private static DisposableArraySegment<byte> GetSubArrayLargeObject(ReadOnlySpan<byte> source, int pos, int length)
    {
      byte[] retVal = SharedArrayPool<byte>.Rent(length);
      source.Slice(pos, length).CopyTo(retVal);
      return new DisposableArraySegment<byte>(retVal, 0, length, () => {
        SharedArrayPool<byte>.Return(retVal);
      });
    }

    /// <summary>
    /// Yields one call message per frame until the token is cancelled; the token is also passed to
    /// every read, so a pending read can end the sequence as well.
    /// </summary>
    public static async IAsyncEnumerable<ToServerMessage> ReadServerMessageAsync(this Stream stream, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
      while (!cancellationToken.IsCancellationRequested) {
        ToServerMessage msg = new ToServerMessage(MessageType.Call);
        SerializerRawV1.Flags flags;
        byte byteハイ = await stream.ReadByteAsync(cancellationToken);
        if (byteハイ != '>') throw new Exception($"Deserialize: Suspicious packet? Wrong header: {byteハイ}. Expected {'>'}.");

        EndPoint ep = msg.endPoint;

        byte serializerVersion = await stream.ReadByteAsync(cancellationToken);
        // Both BuildInVersion and version 1 are accepted for messages to the server.
        if (serializerVersion != BaseMessage.BuildInVersion && serializerVersion!=1) throw new DrapiComException($"Deserialize: Bad Protocol Version {serializerVersion}. Expected {BaseMessage.BuildInVersion}.");

        msg.SetProtocolVersion(serializerVersion);

        // The byte order follows the version just read.
        GarratoBitConverter converter = msg.UseBigEndian() ? GarratoBitConverter.Big : GarratoBitConverter.Little;

        // The message type read from the frame replaces the Call type given to the constructor.
        msg.messageType = (MessageType)await stream.ReadByteAsync(cancellationToken);

        flags = (SerializerRawV1.Flags)await stream.ReadInt16Async(converter, cancellationToken);
        ep.interfaceNo = await stream.ReadInt16Async(converter, cancellationToken);
        ep.version = await stream.ReadInt16Async(converter, cancellationToken);
        ep.method = await stream.ReadInt16Async(converter, cancellationToken);
        // Fields are read in wire order, so reordering these reads would shift every later field.
        ep.interfaceInstance = await stream.ReadInt32Async(converter, cancellationToken);

        // Because this is else-if, plain parameters win when a frame sets both parameter flags.
        if (flags.HasFlag(SerializerRawV1.Flags.HaveParam)) {
          int paramLength = await stream.ReadInt32Async(converter, cancellationToken);
          msg.Parameters = await stream.ReadDisposableArraySegmentAsync(paramLength, cancellationToken);
        }
        else if (flags.HasFlag(SerializerRawV1.Flags.HaveBrotliCompressedParam)) {
          int paramLength = await stream.ReadInt32Async(converter, cancellationToken);
          DisposableArraySegment<byte> compressedParameters = await stream.ReadDisposableArraySegmentAsync(paramLength, cancellationToken);
          // The decompressed data lives in its own pooled buffer, so the compressed one can be
          // disposed once decoding has succeeded.
          DisposableArraySegment<byte> temp = BrotliDeCompress(compressedParameters);
          if (temp == null) {
            compressedParameters?.Dispose();
            throw new Exception("Deserialize: Brotli DeCompress failure!");
          }

          msg.Parameters = temp;
          compressedParameters?.Dispose();
        }

        // Consumes the trailing byte so the next iteration begins at the next frame's '>' marker.
        await stream.ReadByteAsync(cancellationToken);

        yield return msg;
      }
    }

    /// <summary>
    /// Reads reply frames with the same header layout as ReadServerMessageAsync, then checks the
    /// trailing '&lt;' marker.
    /// </summary>
    public static async IAsyncEnumerable<ToClientMessage> ReadClientMessageAsync(this Stream stream, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
      while (!cancellationToken.IsCancellationRequested) {
        ToClientMessage msg = new ToClientMessage(MessageType.Reply);

        byte byteハイ = await stream.ReadByteAsync(cancellationToken);
        if (byteハイ != '>') throw new Exception($"Deserialize: Suspicious packet? Wrong header: {byteハイ}. Expected {'>'}.");

        EndPoint ep = msg.endPoint;

        byte serializerVersion = await stream.ReadByteAsync(cancellationToken);
        // Unlike the server side, only BuildInVersion is accepted here.
        if (serializerVersion != BaseMessage.BuildInVersion) throw new DrapiComException($"Deserialize: Bad Protocol Version {serializerVersion}. Expected {BaseMessage.BuildInVersion}.");

        msg.SetProtocolVersion(serializerVersion);

        GarratoBitConverter converter = msg.UseBigEndian() ? GarratoBitConverter.Big : GarratoBitConverter.Little;

        msg.messageType = (MessageType)await stream.ReadByteAsync(cancellationToken);
        SerializerRawV1.Flags flags = (SerializerRawV1.Flags)await stream.ReadInt16Async(converter, cancellationToken);
        ep.interfaceNo = await stream.ReadInt16Async(converter, cancellationToken);
        ep.version = await stream.ReadInt16Async(converter, cancellationToken);
        ep.method = await stream.ReadInt16Async(converter, cancellationToken);
        ep.interfaceInstance = await stream.ReadInt32Async(converter, cancellationToken);

        // The connection id follows the endpoint fields and comes before any parameter block,
        // matching the order on the wire.
        msg.serversConnectionId = await stream.ReadInt32Async(converter, cancellationToken);

        if (flags.HasFlag(SerializerRawV1.Flags.HaveParam)) {
          int paramLength = await stream.ReadInt32Async(converter, cancellationToken);
          msg.Parameters = await stream.ReadDisposableArraySegmentAsync(paramLength, cancellationToken);
        }
        else if (flags.HasFlag(SerializerRawV1.Flags.HaveBrotliCompressedParam)) {
          int paramLength = await stream.ReadInt32Async(converter, cancellationToken);
          DisposableArraySegment<byte> compressedParameters = await stream.ReadDisposableArraySegmentAsync(paramLength, cancellationToken);
          DisposableArraySegment<byte> temp = BrotliDeCompress(compressedParameters);
          if (temp == null) {
            compressedParameters?.Dispose();
            throw new Exception("Deserialize: Brotli DeCompress failure!");
          }

          msg.Parameters = temp;
          compressedParameters?.Dispose();
        }

        // The exception block comes after the parameters and has its own length prefix.
        if (flags.HasFlag(SerializerRawV1.Flags.HaveException)) {
          int exceptionLength = await stream.ReadInt32Async(converter, cancellationToken);
          DisposableArraySegment<byte> excepBB = await stream.ReadDisposableArraySegmentAsync(exceptionLength, cancellationToken);
          // The exception text is decoded as UTF-8 from exactly exceptionLength bytes.
          msg.exceptionMsg = Encoding.UTF8.GetString(excepBB.AsSpan());
        }

        byte byteEnd = await stream.ReadByteAsync(cancellationToken);
        // A wrong tail byte means the stream has lost frame alignment, so reading stops with an
        // exception instead of parsing the next frame.
        if (byteEnd != '<') throw new Exception($"Deserialize: Suspicious packet? Wrong tail: {byteEnd}. Expected {'<'}.");

        yield return msg;
      }
    }
  }
}

using System;
using System.IO;
using System.Threading.Tasks;
using BlobTransfer.DeDupStore;
using Ralneren.DeDupStore;
using Xunit;

namespace Core.Tests
{
    /// <summary>Storing and fetching whole blobs through a DeDupStoreClient.</summary>
    public static class DeDupHelpers
    {
        public static string TempDir() => Path.Combine(Path.GetTempPath(), "dedup" + Guid.NewGuid().ToString("N"));

        public static byte[] RandomBlob(int size, int seed)
        {
            var blob = new byte[size];
            new Random(seed).NextBytes(blob);
            return blob;
        }

        public static async Task<StoreReport> Store(DeDupStoreClient client, byte[] blob, string userProperty = "")
        {
            const int part = 1 << 20;
            int offset = Math.Min(part, blob.Length);
            Assert.True(await client.BeginStore(blob[..offset]));
            for (; blob.Length - offset > part; offset += part)
                Assert.True(await client.AppendStore(blob[offset..(offset + part)]));
            return await client.StoreFinal(blob[offset..], userProperty);
        }

        public static async Task<byte[]> Fetch(DeDupStoreClient client, Guid key)
        {
            Assert.True(await client.BeginFetch(key));
            var result = new MemoryStream();
            while (true)
            {
                var part = await client.FetchNextPart();
                if (part.status == FetchPartReport.Status.TEMPORARY_UNAVAILABLE)
                    continue;
                Assert.True(part.status == FetchPartReport.Status.OK || part.status == FetchPartReport.Status.DONE, part.status + " " + part.errMsg);
                result.Write(part.blobPart);
                if (part.status == FetchPartReport.Status.DONE)
                    return result.ToArray();
            }
        }
    }
}

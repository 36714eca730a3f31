/*
 * Tests the common utilities: a resource pool actor, shared array pool buffers and segments, a
 * recyclable stream, a byte-order converter, and file and folder helpers. The pool tests drive a
 * ResourcePoolActor subclass over Conn objects by messages alone. A config message supplies the
 * limit, time to live and the create and free callbacks; store messages hand resources back; and
 * Get calls for one. The other tests call the helpers directly and check counts, bytes and file
 * system results.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Garrato.CsUtils.Actor;
using Garrato.CsUtils.Common;
using Xunit;

namespace Core.Tests
{
    public class CommonTests
    {
        /// <summary>
        /// Conn and ConnParam carry a single number, so the tests can tell resources apart and
        /// count creations; Pool closes the generic actor over them.
        /// </summary>
        class Conn { public int id; }
        class ConnParam { public int next; }
        class Pool : ResourcePoolActor<Conn, ConnParam> { }

        /// <summary>
        /// Calls the pool with a 10-second limit and returns the resource field of its reply.
        /// </summary>
        static async Task<Conn> Get(Address pool)
        {
            var reply = await pool.Call<Pool.GetResourceMessage, Pool.GetResourceReply>(new Pool.GetResourceMessage(), 10000);
            return reply.resource;
        }

        [Fact]
        public async Task ResourcePoolHandsOutTakesBackAndExpires()
        {
            var freed = new ConcurrentQueue<Conn>();
            var pool = new Pool();
            Assert.True(await pool.StartAsync("test"));
            var address = pool.GetAddress();
            // The limit is 2 and the time to live one second. GetNewResource counts up through the
            // shared ConnParam, so new connections get ids 1, 2, 3 in creation order.
            address.Send(new Pool.ConfigMessage
            {
                maxNumResources = 2,
                ttlInSeconds = 1,
                getNewResourceParam = new ConnParam(),
                GetNewResource = p => Task.FromResult(new Conn { id = ++p.next }),
                FreeResource = (r, reason, n) => { freed.Enqueue(r); return Task.CompletedTask; }
            });

            var c1 = await Get(address);
            var c2 = await Get(address);
            Assert.Equal(1, c1.id);
            Assert.Equal(2, c2.id);

            // A stored resource is handed out again before a new one is made, so c1 comes back.
            address.Send(new Pool.StoreResourceMessage { resource = c1 });
            Assert.Same(c1, await Get(address));

            // A stored resource is freed once its time to live has passed, at the next idle turn.
            address.Send(new Pool.StoreResourceMessage { resource = c2 });
            await TestUtil.Until(() => freed.Contains(c2), 15000);
            // With c2 freed and c1 still out, the next Get must create a new connection, id 3.
            Assert.Equal(3, (await Get(address)).id);
            await pool.StopAsync();
        }

        [Fact]
        public async Task ResourcePoolAnswersNullWhenCreationThrowsAndKeepsItsLimitAndToken()
        {
            var freed = new ConcurrentQueue<Conn>();
            using var cts = new System.Threading.CancellationTokenSource();
            var pool = new Pool();
            // The pool is started with a token that none of the later config messages carry.
            Assert.True(await pool.StartAsync("failing", cts.Token));
            var address = pool.GetAddress();
            // Every config built here makes creation throw, so only stored resources can be handed
            // out.
            Pool.ConfigMessage Config(int max) => new Pool.ConfigMessage
            {
                maxNumResources = max,
                getNewResourceParam = new ConnParam(),
                GetNewResource = async p => { await Task.Yield(); throw new InvalidOperationException("connect failed"); },
                FreeResource = (r, reason, n) => { freed.Enqueue(r); return Task.CompletedTask; }
            };
            address.Send(Config(3));
            var kept = new[] { new Conn { id = 1 }, new Conn { id = 2 }, new Conn { id = 3 } };
            foreach (var c in kept)
                address.Send(new Pool.StoreResourceMessage { resource = c });
            // The three stored connections come back in the order they were stored.
            Assert.Same(kept[0], await Get(address));
            Assert.Same(kept[1], await Get(address));
            Assert.Same(kept[2], await Get(address));
            // A fourth Get finds nothing stored and creation throws, so the reply is expected to
            // carry null within 4 seconds.
            Assert.Null(await Get(address).WaitAsync(TimeSpan.FromSeconds(4)));

            // A lower limit set at runtime shrinks the pool at the next store.
            foreach (var c in kept)
                address.Send(new Pool.StoreResourceMessage { resource = c });
            // The limit drops from 3 to 1 while three connections are stored. The next store makes
            // four, so three are expected to be freed.
            address.Send(Config(1));
            address.Send(new Pool.StoreResourceMessage { resource = new Conn { id = 4 } });
            await TestUtil.Until(() => freed.Count == 3);

            // A config without a token keeps the one given to StartAsync.
            cts.Cancel();
            // After the start token is cancelled, the next handled message is expected to end the
            // pool.
            address.Send(new Pool.StoreResourceMessage { resource = new Conn { id = 5 } });
            await TestUtil.Until(() => !pool.IsRunning());
        }

        [Fact]
        public void PooledBuffersAndSegments()
        {
            // Counts are compared with this starting value, not with zero.
            int before = SharedArrayPool<byte>.Instance.GetCount();
            var seg = new DisposableArraySegment<byte>(new byte[] { 1, 2, 3 });
            Assert.Equal(3, seg.Count);
            // Building a segment from an array raises the pool count by one.
            Assert.Equal(before + 1, SharedArrayPool<byte>.Instance.GetCount());

            var copy = seg.GetCopy();
            seg.Dispose();
            // After the original is disposed, the copy keeps the count at one above the start; the
            // count returns to the start only once the clone is disposed as well.
            Assert.Equal(before + 1, SharedArrayPool<byte>.Instance.GetCount());
            var clone = copy.Clone();
            copy.Dispose();
            Assert.Equal(new byte[] { 1, 2, 3 }, clone.ToArray());
            clone.Dispose();
            Assert.Equal(before, SharedArrayPool<byte>.Instance.GetCount());

            using var stream = RecyclableStream.GetStream();
            // A 100,000-byte write shows up as the stream's Length.
            stream.Write(new byte[100000]);
            Assert.Equal(100000, stream.Length);
        }

        [Fact]
        public void BitConverterKeepsByteOrder()
        {
            var buf = new byte[8];
            // Big writes the high byte first, so 0x1234 gives 0x12, 0x34. Little writes 0x01020304
            // as 4, 3, 2, 1 and reads it back unchanged.
            GarratoBitConverter.Big.Write(buf, (short)0x1234);
            Assert.Equal(new byte[] { 0x12, 0x34 }, buf[..2]);
            GarratoBitConverter.Little.Write(buf, 0x01020304);
            Assert.Equal(new byte[] { 4, 3, 2, 1 }, buf[..4]);
            Assert.Equal(0x01020304, GarratoBitConverter.Little.ToInt32(buf));
            // A double written with Big reads back as 1.5 with Big.
            GarratoBitConverter.Big.Write(buf, 1.5);
            Assert.Equal(1.5, GarratoBitConverter.Big.ToDouble(buf));
        }

        [Fact]
        public async Task FileAndDirHelpers()
        {
            var root = Path.Combine(Path.GetTempPath(), "dir" + Guid.NewGuid().ToString("N"));
            var sub = Path.Combine(root, "a", "b");
            // One call creates both nested folders, a and a/b.
            sub.DirCreateOrThrow();
            Assert.True(Directory.Exists(sub));

            var path = Path.Combine(root, "f.bin");
            System.IO.File.WriteAllBytes(path, new byte[] { 9, 8, 7, 6 });
            Assert.Equal(4, Garrato.CsUtils.Common.File.GetSize(path));
            // GetSize gives -1 for a missing file instead of throwing.
            Assert.Equal(-1, Garrato.CsUtils.Common.File.GetSize(path + ".no"));
            // Reading 2 bytes at offset 1 gives 8, 7. Asking for 5 bytes from offset 2 of the
            // 4-byte file gives null.
            using (var part = await Garrato.CsUtils.Common.File.ReadAsync(path, 1, 2))
                Assert.Equal(new byte[] { 8, 7 }, part.ToArray());
            Assert.Null(await Garrato.CsUtils.Common.File.ReadAsync(path, 2, 5));
            // The hash of a single byte comes back as a 44-character string.
            Assert.Equal(44, Garrato.CsUtils.Common.File.GetHash(new byte[] { 1 }).Length);
            // No slash is left in the name that SafeFileName returns.
            Assert.DoesNotContain("/", Garrato.CsUtils.Common.File.SafeFileName("a/b"));

            // While f.bin exists, root is not empty and the call reports false. Once the file is
            // deleted, the call reports true and the empty subfolders are gone.
            Assert.False(Dir.RemoveEmptyDirsRecursive(root));
            System.IO.File.Delete(path);
            Assert.True(Dir.RemoveEmptyDirsRecursive(root));
            Assert.False(Directory.Exists(Path.Combine(root, "a")));
        }
    }
}

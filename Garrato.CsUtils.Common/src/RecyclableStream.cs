using Microsoft.IO;

using System.IO;

namespace Garrato.CsUtils.Common
{
    public class RecyclableStream
    {
        /// <summary>
        /// Blocks of 64 KiB, large buffers in 512 KiB steps, up to a 16 MiB maximum pooled buffer.
        /// </summary>
        private static int blockSize_ = 0x00010000; // 64k
        private static int largeBufferMultiple_ = 8 * blockSize_; //512k
        private static int maxBufferSize_ = 32 * largeBufferMultiple_; //16M

        private static readonly RecyclableStream instance_ = new RecyclableStream();

        public static MemoryStream GetStream()
        {
            return Instance.manager_.GetStream();
        }

        public static RecyclableMemoryStreamManager GetManager()
        {
            return Instance.manager_;
        }

        public static RecyclableStream Instance => instance_;

        private RecyclableMemoryStreamManager manager_ = new RecyclableMemoryStreamManager(
            blockSize_,
            largeBufferMultiple_,
            maxBufferSize_);

        private RecyclableStream()
        {
            // Keeps up to 64 MiB of free small blocks and 256 MiB of free large buffers in the
            // pool before releasing memory.
            manager_.MaximumFreeSmallPoolBytes = 1024 * blockSize_;

            manager_.MaximumFreeLargePoolBytes = maxBufferSize_ * 16;

            // We don't use ClrProfiler with release code
            manager_.GenerateCallStacks = false;

            // Aggressive buffer return adds extra tracking to buffers to make only have one owner.
            // We do not require aggressive buffers because we handle ownership differently.
            manager_.AggressiveBufferReturn = false;
        }
    }
}

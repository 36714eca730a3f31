using System;
using System.Runtime;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Garrato.CsUtils.Logging;
using Garrato.CsUtils.Common;
using System.Security.Cryptography;

namespace BlobTransfer.DeDupStore.Impl
{
    public class DeDuplicate
    {
        //For example, every 1024th hash will be require the previous 32byte to be a sequence-start...
        //          1kB of content * 1024 will defines a new chunk border in average.
        //             Seek Extraction Chunks Size      or       Memory Consumption/Time in Seek

        //The &-modulo algorithm used for identifying a chunk border means that the distribution of chunks
        //   along a stream/file conform well to a Poisson-Distribution. That means that there are a number of chunk with a
        //   very small length. Which need to be dealt with. And a longer cut-off is implemented by Read-function.
        //   But how long should it be?
        //   If the input a random stream the 99% quantile of length for chunks as a function of the chosen size:
        //              MinChunkSize/Seek:   2048/8192 => 10240,  2048/1024 => 8288,
        //              1024/8192 => 5120,   1024/1024 => 3073
        //The lower limit for size chunk-size is 1024


        // WinSize is the length of the (sliding) window used to compute the hash-value. Default 32.
        // WinSize affect the benefit of reduction when using weak dedup (GoModulo_ is not zero). For example for magerit2.bin
        // using GoModulo16 this gives 11.91 kB instead of 12.13
        //               WinSize32  WinSize64  GoModulo16
        //  magerit2.bin:   11.91kB    12.07kB
        //
        private const int winSize = 32;   // sizeof(ulong) ... Cannot be larger thant bytes (32)
        private const int winSize_minus1 = winSize - 1;
        private const ulong prime_base = 257;

        private const ulong prime_mod = 1_000_000_007;
        private readonly ulong powerN_;


        public const ulong SeekChunkSize = 8192UL;
        public const ulong MinChunkSize = 2046UL;          //MinChunk has to be bca.
        public const ulong MaxChunkSize = 32_736UL;

        public DeDuplicate()
        {
            powerN_ = ComputePowerN(winSize, prime_base, prime_mod);
        }

        /// <summary>
        /// Returns the absolute end of the next chunk. It lies at least MinChunkSize past
        /// overallBufPos and at most bufEnd. The border is where the rolling hash of the 32 bytes
        /// before pos is non-zero and divisible by SeekChunkSize, or where MaxChunkSize is reached.
        /// </summary>
        public Task<ulong> ExtractNextChunkPos(byte[] blob, ulong internalBufPos, ulong overallBufPos, ulong bufEnd, ulong goModulo = 0)
        {
            // Starting MinChunkSize in means no chunk is shorter than that, except the last one,
            // which is cut at bufEnd.
            ulong pos = overallBufPos + MinChunkSize;
            // This turns absolute stream offsets into indexes of blob.
            ulong bufOffset = overallBufPos - internalBufPos;
            ulong previousHash = 0;
            bool firstTime = true;
            while (true)
            {
                //Get a new window to compute hash over
                if (pos >= bufEnd) { return Task.FromResult(bufEnd); }
                ulong windowBegin = pos - winSize;

                if (firstTime)
                {
                    previousHash = Hash(blob, windowBegin - bufOffset);
                    firstTime = false;
                }
                else
                {
                    previousHash = Hash(blob, windowBegin - bufOffset, previousHash);
                }

                // A zero hash never marks a border by itself, but the length limit always does.
                {
                    if ((previousHash != 0 && previousHash % SeekChunkSize == 0) || pos - overallBufPos >= MaxChunkSize)
                    {
                        //When true. A breaking-condition has been found. The Chunk can be made... 
                        // -goModulo_ must be zero, or chunk/block-end is on a mod block.  FALSE: Continue to look for chunk/block-end (loop again)...
                        // -else return the chunk position
                        if (goModulo == 0 || pos % goModulo == 0)
                        {
                            return Task.FromResult(pos);    //Very memory sensitive part is here...
                        }
                        //Breaking-condition has been found, but we still have to adjust chunk-position to be jumped over a group.
                        do
                        {
                            ++pos;
                            if (pos % goModulo == 0)
                            {
                                return Task.FromResult(pos);
                            }
                        } while (pos < bufEnd && pos - overallBufPos < MaxChunkSize);
                        return Task.FromResult(pos); //Return to the end of dedup-able block (or very end which hopefully was not far away)...
                    }
                }
                ++pos;
            }
        }

        /// <summary>Hash function.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        private ulong Hash(byte[] blob, ulong pos/*in a block*/)
        {
            ulong hashVal = 0;
            for (ulong index = 0; index < winSize; ++index)
            {
                ulong curByte = blob[pos + index];
                hashVal = hashVal * prime_base + curByte;
                hashVal %= prime_mod;
            }
            return hashVal;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        private ulong Hash(byte[] blob, ulong pos/*in a block*/, ulong previousHash)
        {
            // Rolls the window one byte: it adds the new last byte and takes off the byte that
            // just left, weighted by base^winSize. The signed arithmetic lets the result go below
            // zero before it is wrapped back into range.
            long hash = (long)previousHash * (long)prime_base + blob[pos + winSize - 1];
            hash %= (long)prime_mod;
            hash -= (long)(powerN_ * blob[pos - 1] % prime_mod);
            if (hash < 0)
            {
                hash += (long)prime_mod;
            }
            return (ulong)hash;
        }

        /// <summary>
        /// Gives base^WinSize mod PRIME_MOD, the weight of the byte that leaves the window.
        /// </summary>
        private ulong ComputePowerN(int WinSize, ulong PRIME_BASE, ulong PRIME_MOD)
        {
            ulong powerN = 1;
            for (int j = 0; j < WinSize; j++)
            {
                powerN = powerN * PRIME_BASE % PRIME_MOD;
            }
            return powerN;
        }
    }
}

/*
 * Provides file helpers: a Base64 SHA-256 content hash, a mapping of invalid file name characters
 * to letters, whole-file or ranged reads, and a size lookup. The reads fill a new array, a
 * caller's buffer or a pooled DisposableArraySegment. Each read loops until all requested bytes
 * have arrived, since one stream read may return fewer. If the file ends early, the read reports
 * null or -1 instead of a partial result.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Garrato.CsUtils.Common
{
    public class File
    {
        public readonly static IList<char> InvalidFileNameChars = Path.GetInvalidFileNameChars();
 
        public static string GetHash(byte[] blob) {
            using (var sha256Hash = SHA256.Create()) {
                return Convert.ToBase64String(sha256Hash.ComputeHash(blob));
            }
        }

        /// <summary>
        /// Each invalid character becomes the char with code 65 plus its index in
        /// InvalidFileNameChars, so index 0 gives 'A' and index 1 gives 'B'. The output is the same
        /// length as the input.
        /// </summary>
        public static string SafeFileName(in string s) {
            var sb = new StringBuilder(s.Length + 20); // Plus some margin
            foreach (var c in s) {
                if (InvalidFileNameChars.Contains(c)) {
                    sb.Append(Convert.ToChar(InvalidFileNameChars.IndexOf(c) + 65)); // A-Z
                }
                else {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns null for an empty file as well as for an early end, so callers cannot tell an
        /// empty file from a failed read.
        /// </summary>
        public static byte[] Read(string path) {
            using(var fileStream = System.IO.File.OpenRead(path)) {
                if (fileStream == null || fileStream.Length == 0 || !fileStream.CanRead) {
                    return null;
                }
                byte[] fileContent = new byte[fileStream.Length];

                long numBytesToRead = fileStream.Length;

                int numBytesReadAlready = 0;
                while (numBytesToRead > 0)
                {

                    int n = fileStream.Read(fileContent, numBytesReadAlready, (int)numBytesToRead);
                    // A zero-byte read means the stream ended before Length bytes arrived, for
                    // example because the file shrank; the partial data is discarded.
                    if (n == 0)
                        return null;

                    numBytesToRead -= n;
                    numBytesReadAlready += n;
                }
                fileStream.Close();
                return fileContent;
            }
        }

        /// <summary>
        /// Fills the caller's buffer from index 0 and returns the number of bytes read, which is 0
        /// for an empty file. Returns -1 when the file is larger than the buffer or ends early.
        /// </summary>
        public static async Task<long> ReadAsync(string path, byte[] bufferForResult) {
            using(var fileStream = System.IO.File.OpenRead(path)) {
                if (fileStream == null || !fileStream.CanRead || fileStream.Length > bufferForResult.Length) {
                    return -1;
                }

                long numBytesToRead = fileStream.Length;

                int numBytesReadAlready = 0;
                while (numBytesToRead > 0)
                {

                    int n = await fileStream.ReadAsync(bufferForResult, numBytesReadAlready, (int)numBytesToRead);
                    if (n == 0)
                        return -1;

                    numBytesToRead -= n;
                    numBytesReadAlready += n;
                }
                fileStream.Close();
                return numBytesReadAlready;
            }
        }

        /// <summary>
        /// Reads the range only when both offset and length are given, otherwise the whole file.
        /// For example, offset 100 and length 10 read bytes 100 to 109. The result is pooled, so
        /// the caller must Dispose it.
        /// </summary>
        public static async Task<DisposableArraySegment<byte>> ReadAsync(string path, long? offset = null, long? length = null) {
            var readOffsetLength = offset != null && length != null;
            using(var fileStream = System.IO.File.OpenRead(path)) {
                if (fileStream == null || !fileStream.CanRead) {
                    return null;
                }

                if (readOffsetLength) {
                    fileStream.Seek(offset.Value, SeekOrigin.Begin);
                }

                var actualWantedLen = readOffsetLength ? length.Value : fileStream.Length;

                var retVal = new DisposableArraySegment<byte>((int) actualWantedLen);

                long numBytesToRead = actualWantedLen;

                var numBytesReadAlready = 0;
                while (numBytesToRead > 0) {
                    var n = await fileStream.ReadAsync(retVal.Array, numBytesReadAlready, (int) numBytesToRead);
                    if (n == 0) {
                        // Disposes the pooled buffer before returning null, so the rented array
                        // goes back on a short read.
                        retVal.Dispose();
                        return null;
                    }

                    numBytesToRead        -= n;
                    numBytesReadAlready += n;
                }
                return retVal;
            }
        }

        /// <summary>
        /// FileInfo.Length throws FileNotFoundException for a missing file, which becomes -1 here;
        /// other exceptions propagate.
        /// </summary>
        public static long GetSize(string path) {
            try {
                FileInfo fi = new FileInfo(path);
                if (fi == null) {
                    return -1;
                }
                return fi.Length;
            }
            catch (FileNotFoundException) {
                return -1;
            }
        }
    }
}

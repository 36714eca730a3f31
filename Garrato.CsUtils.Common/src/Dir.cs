/*
 * Creates directories with a bounded number of retries, and prunes empty directory trees
 * bottom-up.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Garrato.CsUtils.Common
{
    public static class Dir
    {
        public readonly static IList<char> InvalidFileNameChars = Path.GetInvalidFileNameChars();

        public static void DirCreateOrThrow(this string dirPath) {
            if (Directory.Exists(dirPath)) {
                return;
            }

            Directory.CreateDirectory(dirPath);
            // After the first attempt, it rechecks and recreates up to five more times, then
            // throws instead of returning without a directory.
            for (var i = 0; i < 5; ++i) {
                if (Directory.Exists(dirPath)) {
                    return;
                }

                Directory.CreateDirectory(dirPath);
            }
            throw new DirectoryNotFoundException("Directory (" + dirPath + ") not found and not created");
        }

        public static async Task DirCreateOrThrowAsync(string dirPath) {
            if (Directory.Exists(dirPath)) {
                return;
            }

            Directory.CreateDirectory(dirPath);
            for (var retry = 0; retry < 5; ++retry) {
                if (Directory.Exists(dirPath)) {
                    return;
                }

                // Waits 50 ms before each retry, so the retries add about 250 ms of delay at most.
                await Task.Delay(50);
                Directory.CreateDirectory(dirPath);
            }
            throw new DirectoryNotFoundException("Directory (" + dirPath + ") not found and not created");
        }


        /// <summary>
        /// Returns true only when rootDir is missing, or has no files and all of its subdirectories
        /// were removed. rootDir itself is never deleted here, so the caller decides about the
        /// root.
        /// </summary>
        public static bool RemoveEmptyDirsRecursive(string rootDir) {
            if (!Directory.Exists(rootDir)) {
                return true;

            }

            // Files are counted before recursing. A directory holding files is kept even when all
            // its subdirectories are gone.
            var isEmpty = Directory.GetFiles(rootDir).Length == 0;
            var retVal  = true;
            foreach (var subDir in Directory.GetDirectories(rootDir)) {
                var removedAllDirs = RemoveEmptyDirsRecursive(subDir);
                if (removedAllDirs) {
                    Directory.Delete(subDir);
                }
                // A single non-empty subtree makes the result false, but the loop continues so
                // that empty sibling subtrees are still pruned.
                retVal &= removedAllDirs;
            }

            return retVal && isEmpty;
        }
    }
}

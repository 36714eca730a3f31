/*
 * Formats a BlobKey as "(level:hash)" and parses that form back into an existing key, changing it
 * in place.
 */
using Ralneren.DeDupStore;

using System;

namespace BlobTransfer.DeDupStoreApi;

public static class Utils{

  public static string ToString(this BlobKey bk){
    return $"({bk.level}:{bk.hash})";
  }
  public static void Parse(this BlobKey bk, string blobKeyStr){
    if(blobKeyStr == null){
      throw new ArgumentNullException("String argument blobKeyStr is null.");
    }
    blobKeyStr=blobKeyStr.Trim();
    if(blobKeyStr.EndsWith(')')){
      // "(2:abc)" splits into "", "2", "abc", "", so parts[1] is the level and parts[2] the hash.
      string?[] parts=blobKeyStr.Split(new char[]{'(',':', ')'});
      if(parts.Length>=3){
        bk.level=short.Parse(parts[1]!);
        bk.hash=parts[2] ?? "";
        return;
      }
    }
    throw new FormatException("Argument not recognized as a BlobKey.");
  }
}

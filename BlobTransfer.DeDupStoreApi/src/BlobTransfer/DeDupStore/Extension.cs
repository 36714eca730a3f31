/*
 * Treats a blob info as naming an existing blob only when its key is present with level zero or
 * more and a non-empty hash.
 */
using Ralneren.DeDupStore;

using System.Net.Sockets;

namespace BlobTransfer.DeDupStore{
  public static class Extension{
    public static bool Exist(this BlobBasicInfo bbi){
      if(bbi.blobKey==null)
        return false;
      return bbi.blobKey.level>=0 && bbi.blobKey.hash.Length>0;
    }
    public static bool Exist(this BlobDeepInfo bdi){
      return (bdi.basicInfo!=null) && Exist(bdi.basicInfo);
    }
  }
}

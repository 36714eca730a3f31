namespace BlobTransfer.DeDupStore{
  /// <summary>
  /// Marks the two faces of a de-dup store: the local DeDupStore and the remote DeDupStoreClient.
  /// Nothing calls through it, so it names no members.
  /// </summary>
  public interface IDeDupStore{
  }
}


/*
 * Maps level numbers to LevelInfo objects. Replacing or removing an entry first calls ClearAll on
 * the old LevelInfo, so any list taken from it earlier is emptied as well.
 */
namespace BlobTransfer.Impl;
class LevelInfoStore
{
    Dictionary<int, LevelInfo> levelInfoDict_ = new Dictionary<int, LevelInfo>();

    public void ClearAll()
    {
        foreach (var item in levelInfoDict_)
        {
            var levelInfo = item.Value;

            levelInfo.ClearAll();
        }

        levelInfoDict_.Clear();
    }

    public void Clear(int level)
    {
        if (levelInfoDict_.TryGetValue(level, out LevelInfo? levelInfo))
        {
            levelInfo.ClearAll();
            levelInfoDict_.Remove(level);
        }
    }

    /// <summary>
    /// Throws KeyNotFoundException for an unknown level, so check LevelExist first.
    /// </summary>
    public LevelInfo GetLevelInfo(int level)
    {

        return levelInfoDict_[level];
    }

    public bool LevelExist(int level)
    {
        return levelInfoDict_.ContainsKey(level);
    }

    /// <summary>
    /// A duplicate level does not throw. The old entry is cleared and removed before the new one is
    /// added.
    /// </summary>
    public void Add(int level, LevelInfo levelInfo)
    {
        if (levelInfoDict_.TryGetValue(level, out LevelInfo? existingLevelInfo))
        {
            existingLevelInfo.ClearAll();
            levelInfoDict_.Remove(level);
        }

        levelInfoDict_.Add(level, levelInfo);
    }
}

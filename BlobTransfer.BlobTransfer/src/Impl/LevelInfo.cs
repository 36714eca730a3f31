/*
 * Holds the chunk hashes of one level in two optional lists, one for all chunks and one for those
 * still missing, plus a long counter bmg. Each Add method creates its list when it is null, so a
 * list can be rebuilt after a clear. The getters return an empty string for a missing list or an
 * out-of-range position, and the counts return 0 for a missing list. ClearAll empties and drops
 * both lists and sets bmg back to 0.
 */
using System.Net.WebSockets;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using Garrato.CsUtils.Actor;
using Garrato.CsUtils.Common;
using Garrato.CsUtils.Drapi.Ws;
using Garrato.CsUtils.Logging;

#pragma warning disable CS8602
namespace BlobTransfer.Impl;

// Keeps all chunks of one level.
class LevelInfo
{
    private List<string>? missingChunks;
    private List<string>? allChunks;

    public long bmg;

    /// <summary>
    /// numChunks only sets the starting capacity. At level 0 there is no allChunks list, so
    /// AllChunksCount is 0 and GetChunk returns "" until AddToAllChunks creates the list.
    /// </summary>
    public LevelInfo(int level, int numChunks)
    {
        missingChunks = new List<string>(numChunks);
        if (level > 0)
        {
            allChunks = new List<string>(numChunks);
        }
    }

    public void AddToAllChunks(string hash)
    {
        if (allChunks == null)
        {
            allChunks = new List<string>();
        }

        allChunks.Add(hash);
    }

    public void AddToMissingChunks(string hash)
    {
        if (missingChunks == null)
        {
            missingChunks = new List<string>();
        }

        missingChunks.Add(hash);
    }

    /// <summary>
    /// After this, MissingChunks returns null while MissingChunksCount returns 0. The next
    /// AddToMissingChunks starts a fresh list.
    /// </summary>
    public void ClearMissingChunks()
    {
        if (missingChunks != null)
        {
            missingChunks.Clear();
        }

        missingChunks = null;
    }

    /// <summary>
    /// Never throws for a bad position. With 3 entries, pos 3 or pos -1 returns "", and so does any
    /// pos once the list has been cleared.
    /// </summary>
    public string GetMissingChunk(int pos)
    {
        if ((missingChunks == null) || (pos >= missingChunks.Count) || (pos < 0))
        {
            return "";
        }
        return missingChunks[pos];
    }

    public string GetChunk(int pos)
    {
        if ((allChunks == null) || (pos >= allChunks.Count) || (pos < 0))
        {
            return "";
        }
        return allChunks[pos];
    }

    public int AllChunksCount
    {
        get
        {
            if (allChunks != null)
                return allChunks.Count;
            else
                return 0;
        }
    }
    public int MissingChunksCount
    {
        get
        {
            if (missingChunks != null)
                return missingChunks.Count;
            else
                return 0;
        }
    }

    /// <summary>
    /// Returns the live list, so a caller that changes it changes this level's state. Returns null
    /// at level 0 before any add, and after ClearAll.
    /// </summary>
    public List<string>? AllChunks
    {
        get
        {
            return allChunks;
        }
    }

    public List<string>? MissingChunks
    {
        get
        {
            return missingChunks;
        }
    }

    public void ClearAll()
    {
        if (allChunks != null)
        {
            allChunks.Clear();
        }

        if (missingChunks != null)
        {
            missingChunks.Clear();
        }

        allChunks = null;
        missingChunks = null;
        bmg = 0;
    }
}

/*
 * Makes strings usable as file names by replacing each character the platform forbids with one
 * derived from its position in the forbidden-character list.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace LiteBlobStore.Impl
{

public class BlobStoreUtils
{
    public static readonly IList<char> InvalidFileNameChars = Path.GetInvalidFileNameChars();

    public static string SafeFileName(in string s)
    {
        var retVal      = new StringBuilder(s.Length + 20);

        foreach (var c in s)
        {
            // A forbidden character at index 2 becomes 'C' (2 + 'A'); all other characters are
            // copied unchanged.
            retVal.Append(InvalidFileNameChars.Contains(c) ? Convert.ToChar(InvalidFileNameChars.IndexOf(c) + 'A') : c);
        }

        return retVal.ToString();
    }


}
}

/*
 * Declares the asynchronous file and folder operations a backend provides, most of which take a
 * cancellation token. It also holds the settings that name an SMB server, share and credentials,
 * and a small record describing one listed file. The alias ties FileAttributes to the System.IO
 * enum returned by GetFileAttributes.
 */
using FileAttributes = System.IO.FileAttributes;

namespace LanvoTec.IO.FileSystem.Samba;

/// <summary>
/// Files and folders on one file system; paths are relative to its root, or given in full.
/// </summary>
public interface IFileSystemHelper
{
	Task Close();
	Task CreateFolder(string fsPath, CancellationToken cancellationToken);
	Task DeleteFile(string fsPath, CancellationToken cancellationToken);
	Task DeleteFolder(string fsPath, bool recursive = false, CancellationToken cancellationToken = default);
	Task<bool> DirectoryExists(string path, CancellationToken cancellationToken = default);
	Task<IEnumerable<string>> EnumerateDirectories(string path, CancellationToken cancellationToken);
	Task<bool> FileExists(string fullPath, CancellationToken cancellationToken);
	/// <summary>
	/// Files are listed with their size and write time, whereas EnumerateDirectories yields only
	/// names.
	/// </summary>
	Task<FileDescription[]> EnumerateFiles(string path, CancellationToken cancellationToken);
	Task<Stream> ReadFromFile(string path, CancellationToken cancellationToken);
	Task<Stream> ReadFromFile(string path, FileAccess access, CancellationToken cancellationToken);
	Task<Stream> ReadFromFile(string path, FileAccess access, FileShare fileShare, CancellationToken cancellationToken);
	Task<FileAttributes> GetFileAttributes(string path, CancellationToken cancellationToken);
	Task<Stream> WriteToFile(string filename, CancellationToken cancellationToken);
	Task SetLastWriteTimeUtc(string path, DateTime lastModificationTimeUtc, CancellationToken cancellationToken);
	Task<DateTime> GetLastWriteTimeUtc(string path, CancellationToken cancellationToken);
}

/// <summary>
/// The server and share to work on, and the credentials when SpecifyCredentials is set.
/// </summary>
public class NetworkConfiguration
{
	/// <summary>
	/// The string settings default to empty rather than null.
	/// </summary>
	public string ServerAddress { get; set; } = "";
	public string ShareName { get; set; } = "";
	public bool SpecifyCredentials { get; set; }
	public string Domain { get; set; } = "";
	public string Username { get; set; } = "";
	public string Password { get; set; } = "";
}

/// <summary>
/// As a positional record, two descriptions are equal when name, length and write time all match.
/// </summary>
public record FileDescription(string Name, long Length, DateTime LastWriteTime);

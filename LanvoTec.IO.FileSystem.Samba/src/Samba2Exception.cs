using SMBLibrary;

namespace LanvoTec.IO.FileSystem.Samba;

/// <summary>
/// A failed SMB call: the status the server (or the connection) gave, and the path it was about.
/// </summary>
public class Samba2Exception : Exception
{
	public NTStatus Status { get; }
	public FileStatus? FileStatus { get; }
	public string? Path { get; }

	public Samba2Exception(NTStatus status, string message) : base($"{message} ({status})")
	{
		Status = status;
	}

	public Samba2Exception(NTStatus status, string message, string path) : base($"{message} ({status}; {path})")
	{
		Status = status;
		Path = path;
	}

	public Samba2Exception(NTStatus status, FileStatus fileStatus, string message, string path) : base($"{message} ({status}, {fileStatus}; {path})")
	{
		Status = status;
		FileStatus = fileStatus;
		Path = path;
	}
}

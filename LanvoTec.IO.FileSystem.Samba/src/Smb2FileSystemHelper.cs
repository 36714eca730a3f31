/*
 * Gives file and folder access on one SMB2 share through SMBLibrary, connecting only when first
 * needed: each public operation calls TreeConnect, which opens and logs in the client and connects
 * the share, then reuses both until Close or DisposeAsync clears them. Incoming paths may carry a
 * \\server\share prefix, which FixPath strips to the share-relative form used in every SMB call.
 * Most operations run inside a single Polly retry pipeline, built in the constructor, that retries
 * Samba2Exception with a small set of statuses. Operations that open a handle close it in a
 * finally block, except the stream-returning reads and writes, which hand the handle to a
 * Samba2Stream. Folder creation walks path prefixes to find the deepest existing folder, and
 * recursive deletion removes children depth-first before the folder itself.
 */
using Microsoft.Extensions.Logging;
using Polly;
using Polly.Retry;
using SMBLibrary;
using SMBLibrary.Client;
using System.Net;
using System.Net.Sockets;
using FileAttributes = System.IO.FileAttributes;

namespace LanvoTec.IO.FileSystem.Samba;
/// <summary>
/// Keeps one client and one tree connection per instance, so calls on the same instance share a
/// session; the static counter is shared by every instance.
/// </summary>
public sealed class Smb2FileSystemHelper : IFileSystemHelper, IAsyncDisposable
{
	/// <summary>
	/// Status raised by InternalOpen when the TCP connect fails; the retry predicate lists it as
	/// retryable.
	/// </summary>
	private const NTStatus ConnectionFailedStatus = (NTStatus)0x00010002;

	/// <summary>
	/// Counts logged-in clients across all instances; it is raised after a successful login,
	/// lowered in Close, and only written to trace logs.
	/// </summary>
	static int _connections = 0;

	private readonly ILogger _logger;
	private readonly NetworkConfiguration _config;
	/// <summary>
	/// Assigned only after a successful login, so a non-null value means a connected, authenticated
	/// client.
	/// </summary>
	private SMB2Client? _client;
	/// <summary>
	/// Cached tree connection created by TreeConnect and cleared by Close; every file operation
	/// uses it.
	/// </summary>
	private ISMBFileStore? _fileShare;
	/// <summary>
	/// Single retry pipeline reused by the open step and by most file operations.
	/// </summary>
	private readonly ResiliencePipeline _pipeline;

	/// <summary>
	/// Only builds the retry pipeline; no network work happens until the first operation calls
	/// TreeConnect.
	/// </summary>
	public Smb2FileSystemHelper(NetworkConfiguration config, ILogger logger)
	{
		_logger = logger;
		_config = config;
		// Linear backoff with a 1 second base gives waits of roughly 1, 2, 3, 4 and 5 seconds over
		// the five retries, six attempts in all; jitter varies each wait and MaxDelay caps it at 5
		// seconds. Only Samba2Exception with the connect-failure, access-denied or I/O-timeout
		// statuses is retried; anything else propagates on the first failure.
		RetryStrategyOptions retryStrategyOptions = new()
		{
			ShouldHandle = new PredicateBuilder().Handle<Samba2Exception>(ex => ex switch
			{
				{
					Status: ConnectionFailedStatus or
					NTStatus.STATUS_ACCESS_DENIED or
					NTStatus.STATUS_IO_TIMEOUT
				} => true,
				_ => false
			}),
			BackoffType = DelayBackoffType.Linear,
			MaxRetryAttempts = 5,
			Delay = TimeSpan.FromSeconds(1),
			UseJitter = true,
			MaxDelay = TimeSpan.FromSeconds(5),
			OnRetry = arguments =>
			{
				// Outcome.Exception can be null when the outcome is a result, hence the fallback
				// text.
				var exceptionMessage = arguments.Outcome.Exception?.Message ?? "No exception message";
				// Rounds up for the log, so a jittered delay of 2.3 seconds is reported as 3
				// seconds.
				int seconds = (int)Math.Ceiling(arguments.RetryDelay.TotalSeconds);

				_logger.LogWarning(
					"Retrying operation to samba share '{ShareName}' in {DelaySeconds} second(s) due to exception: {Exception}",
					config.ShareName,
					seconds,
					exceptionMessage);

				return ValueTask.CompletedTask;
			}
		};

		// A pipeline with a retry strategy only; there is no timeout or circuit breaker around
		// operations.
		_pipeline = new ResiliencePipelineBuilder()
			.AddRetry(retryStrategyOptions)
			.Build();
	}

	/// <summary>
	/// Wraps InternalOpen in the retry pipeline, so a failed connect or login is attempted again
	/// under the same rules as file operations.
	/// </summary>
	private ValueTask Open(CancellationToken cancellationToken)
	{
		return _pipeline.ExecuteAsync(InternalOpen, cancellationToken);
	}

	private async ValueTask InternalOpen(CancellationToken cancellationToken)
	{
		// Returns at once when a client is already logged in, which makes Open cheap to call
		// before every operation.
		if (_client != null)
			return;

		// A fresh client per attempt, so a retry never reuses a half-connected client.
		SMB2Client client = new();

		// A literal IP address is used directly; anything else is resolved through DNS.
		if (!IPAddress.TryParse(_config.ServerAddress, out var serverAddress))
		{
			// DNS failures surface as their own exceptions, not Samba2Exception, so the pipeline
			// does not retry them.
			var addressList = await Dns.GetHostEntryAsync(_config.ServerAddress, cancellationToken);
			// Only an IPv4 address is accepted; a host that resolves only to IPv6 addresses ends
			// in the bad-network-name error below.
			serverAddress = addressList.AddressList
				.FirstOrDefault(ip => ip.AddressFamily == AddressFamily.InterNetwork);

			if (serverAddress == null)
				throw new Samba2Exception(NTStatus.STATUS_BAD_NETWORK_NAME, "Unable to resolve address for host");
		}

		// Connects over direct TCP transport, not NetBIOS.
		var (success, response) = await client.ConnectAsync(serverAddress, SMBTransportType.DirectTCPTransport, cancellationToken);

		if (!success)
		{
			throw new Samba2Exception(ConnectionFailedStatus, "Unable to connect to samba server: " + response);
		}

		// Placeholder credentials used when the configuration does not ask for explicit ones.
		string domain = "AnonymousDomain";
		string username = "AnonymousUsername";
		string password = "AnonymousPassword";

		// With SpecifyCredentials set, all three values come from the configuration, including any
		// null or empty ones.
		if (_config.SpecifyCredentials)
		{
			domain = _config.Domain;
			username = _config.Username;
			password = _config.Password;
		}

		// Any status other than success is thrown with that status, so an access-denied login is
		// retried by the pipeline while other login failures are not.
		var loginResult = await client.LoginAsync(domain, username, password, cancellationToken);
		if (loginResult == NTStatus.STATUS_SUCCESS)
		{
			_logger.LogTrace("Connection opened; total connections: {Connections}", ++_connections);
		}
		else
		{
			// The connected client is disconnected before the next attempt makes a new one.
			client.Disconnect();
			throw new Samba2Exception(loginResult, "An error occurred while logging in to the samba share.");
		}

		// Stored last, so a failed attempt leaves _client null and the next attempt starts from
		// scratch.
		_client = client;
	}

	/// <summary>
	/// Tears down in reverse order of setup: the tree connection first, then the client; a later
	/// operation reconnects through TreeConnect.
	/// </summary>
	public async Task Close()
	{
		// If DisconnectAsync throws, _fileShare stays set and the client is not disconnected.
		if (_fileShare != null)
		{
			await _fileShare.DisconnectAsync();
			_fileShare = null;
		}

		if (_client != null)
		{
			// _client is cleared only when Disconnect succeeds, while the counter is lowered in
			// finally either way.
			try
			{
				_client.Disconnect();
				_client = null;
			}
			finally
			{
				_logger.LogTrace("Connection closed; total connections: {Connections}", --_connections);
			}
		}
	}

	/// <summary>
	/// Does nothing when the folder already exists; otherwise creates every missing level of the
	/// path.
	/// </summary>
	public async Task CreateFolder(string fsPath, CancellationToken cancellationToken)
	{
		_logger.LogTrace("Creating folder {Folder} with SMB.", fsPath);

		// DirectoryExists strips the prefix itself, so the unfixed path is passed here.
		var existing = await DirectoryExists(fsPath, cancellationToken);

		fsPath = FixPath(fsPath);
		// Splits on the SMB separator. CreateFolders then checks and creates each prefix of these
		// parts in turn.
		var paths = fsPath.Split('\\');

		// Splitting happens before this check only for simplicity; the parts are used only when
		// the folder is missing.
		if (!existing)
			await CreateFolders(paths, cancellationToken);
	}

	public async Task DeleteFile(string fsPath, CancellationToken cancellationToken)
	{
		_logger.LogTrace("Deleting file {File} with SMB.", fsPath);

		var path = FixPath(fsPath);

		var fs = await TreeConnect(cancellationToken);

		// A missing file is not an error; InternalDeleteFile returns quietly in that case.
		await InternalDeleteFile(fs, path, cancellationToken);
	}

	/// <summary>
	/// Without recursive the folder must be removable as it stands; with recursive its contents are
	/// deleted first.
	/// </summary>
	public async Task DeleteFolder(string fsPath, bool recursive = false, CancellationToken cancellationToken = default)
	{
		_logger.LogTrace("Deleting folder {Folder} with SMB.", fsPath);

		var path = FixPath(fsPath);

		var fs = await TreeConnect(cancellationToken);

		// Non-recursive deletion opens the directory and marks it for deletion without looking at
		// its contents.
		if (!recursive)
			await InternalDeleteDirectory(fs, path, cancellationToken);
		else
			await RecursiveDelete(fs, path, cancellationToken);
	}

	/// <summary>
	/// True for an existing directory, false when the name or path is not found; other failures
	/// throw after retries.
	/// </summary>
	public async Task<bool> DirectoryExists(string path, CancellationToken cancellationToken = default)
	{
		_logger.LogTrace("Checking folder existence for {Folder} with SMB.", path);

		path = FixPath(path);

		var fs = await TreeConnect(cancellationToken);
		return await InternalDirectoryExists(fs, path, cancellationToken);
	}

	/// <summary>
	/// Returns names only, not full paths, and leaves out hidden folders and the "." and ".."
	/// entries.
	/// </summary>
	public async Task<IEnumerable<string>> EnumerateDirectories(string path, CancellationToken cancellationToken)
	{
		_logger.LogTrace("Enumerating folders in folder {Folder} with SMB.", path);

		path = FixPath(path);

		var fs = await TreeConnect(cancellationToken);
		// includeHidden is false here, so hidden folders are filtered out for callers.
		return await InternalEnumerateDirectories(fs, path, false, cancellationToken);
	}

	/// <summary>
	/// Connects before entering the pipeline, so a failed tree connect is not retried here; only
	/// the open and close of the file are.
	/// </summary>
	public async Task<bool> FileExists(string fullPath, CancellationToken cancellationToken)
	{
		var fs = await TreeConnect(cancellationToken);

		// The state tuple carries the path and file store into the lambda, so the pipeline
		// callback needs no captured locals.
		return await _pipeline.ExecuteAsync(async (state, token) =>
		{
			_logger.LogTrace("Checking file existence for {File} with SMB.", state.fullPath);

			var path = FixPath(state.fullPath);

			// Kept outside try so finally can see whether CreateFile produced a handle.
			object? handle = null;
			NTStatus status;

			try
			{
				(status, handle, var fileStatus) = await state.fs.CreateFile(
					path, AccessMask.FILE_READ_DATA | AccessMask.SYNCHRONIZE, 0,
					ShareAccess.Read | ShareAccess.Write | ShareAccess.Delete, CreateDisposition.FILE_OPEN,
					CreateOptions.FILE_NON_DIRECTORY_FILE | CreateOptions.FILE_SYNCHRONOUS_IO_NONALERT, null, token);

				// Only the two not-found statuses mean the file is absent. Any other failure throws.
				if (status == NTStatus.STATUS_OBJECT_NAME_NOT_FOUND ||
					status == NTStatus.STATUS_OBJECT_PATH_NOT_FOUND)
				{
					// The finally block still runs on return, and a failing close throws in place
					// of the result.
					return false;
				}

				if (status != NTStatus.STATUS_SUCCESS)
				{
					throw new Samba2Exception(status, fileStatus, "An error occurred while checking if a file exists on the samba share: Could not access the file.", path);
				}

				return true;
			}
			finally
			{
				// Close errors are thrown, so a successful check can still fail at this point.
				if (handle != null)
				{
					status = await state.fs.CloseFileAsync(handle, token);
					if (status != NTStatus.STATUS_SUCCESS)
					{
						throw new Samba2Exception(status, "An error occurred while checking file existense", path);
					}
				}
			}
		}, (fullPath, fs), cancellationToken);

	}

	/// <summary>
	/// Returns only non-hidden files with name, size and last write time; folders are excluded.
	/// </summary>
	public async Task<FileDescription[]> EnumerateFiles(string path, CancellationToken cancellationToken)
	{
		_logger.LogTrace("Enumerating files in folder {Folder} with SMB.", path);

		path = FixPath(path);

		var fs = await TreeConnect(cancellationToken);

		// includeHidden is false, so files with the hidden attribute are dropped.
		return await InternalEnumerateFiles(fs, path, false, cancellationToken);
	}

	/// <summary>
	/// Read access with read sharing: other clients may read the file but not write or delete it
	/// while the stream is open.
	/// </summary>
	public Task<Stream> ReadFromFile(string path, CancellationToken cancellationToken)
	{
		_logger.LogTrace("Reading file {File} with SMB.", path);

		// Chooses the four-argument overload with explicit sharing, not the access-only one.
		return ReadFromFile(path, FileAccess.Read, FileShare.Read, cancellationToken);
	}

	/// <summary>
	/// Derives the sharing mode from the access: read sharing for plain reads, exclusive access
	/// when writing.
	/// </summary>
	public Task<Stream> ReadFromFile(string path, FileAccess access, CancellationToken cancellationToken)
	{
		// Values outside the three named members, such as combined flags, fall back to read
		// sharing.
		var fileShare = access switch
		{
			FileAccess.Read => FileShare.Read,
			FileAccess.Write => FileShare.None,
			FileAccess.ReadWrite => FileShare.None,
			_ => FileShare.Read,
		};

		return ReadFromFile(path, access, fileShare, cancellationToken);
	}

	/// <summary>
	/// Opens an existing file and returns a stream that owns the SMB handle; the caller must
	/// dispose the stream to release it.
	/// </summary>
	public async Task<Stream> ReadFromFile(string path, FileAccess access, FileShare fileShare, CancellationToken cancellationToken)
	{
		// The tree connect sits outside the pipeline; only the open and the size query are
		// retried.
		var fs = await TreeConnect(cancellationToken);

		return await _pipeline.ExecuteAsync(async (state, token) =>
		{
			_logger.LogTrace("Reading file {File} with SMB and access {access}.", state.path, Enum.GetName(typeof(FileAccess), state.access));

			// Only the five named sharing values map directly; combinations such as Read plus
			// Delete fall back to read sharing.
			var shareAccess = state.fileShare switch
			{
				FileShare.Read => ShareAccess.Read,
				FileShare.Write => ShareAccess.Write,
				FileShare.ReadWrite => ShareAccess.Read | ShareAccess.Write,
				FileShare.Delete => ShareAccess.Delete,
				FileShare.None => ShareAccess.None,
				_ => ShareAccess.Read,
			};

			// Both write modes ask for read and delete rights as well as write, so the server must
			// grant all three.
			var access = state.access switch
			{
				FileAccess.Read => AccessMask.GENERIC_READ,
				FileAccess.Write => AccessMask.GENERIC_READ | AccessMask.GENERIC_WRITE | AccessMask.DELETE,
				FileAccess.ReadWrite => AccessMask.GENERIC_READ | AccessMask.GENERIC_WRITE | AccessMask.DELETE,
				_ => AccessMask.GENERIC_READ
			};

			var fsPath = FixPath(state.path);

			// FILE_OPEN fails on a missing file and creates nothing. The handle is not closed here,
			// because the returned stream takes it over.
			var (status, handle, fileStatus) = await state.fs.CreateFile(fsPath, access, 0, shareAccess, CreateDisposition.FILE_OPEN, CreateOptions.FILE_NON_DIRECTORY_FILE | CreateOptions.FILE_SEQUENTIAL_ONLY, null, token);
			// A missing file lands here with a not-found status and throws, since FILE_OPEN
			// creates nothing.
			if (status != NTStatus.STATUS_SUCCESS)
			{
				throw new Samba2Exception(status, fileStatus, "An error occurred while opening a file on the samba share while trying to open file for reading.", fsPath);
			}

			// The length comes from the end-of-file value and is handed to the stream; it is 0
			// when the information class does not match.
			var length = await GetFileInfo(state.fs, fileStatus, handle, fsPath, token);

			// The stream reads, writes or does both, as the handle was opened.
			var mode = state.access switch
			{
				FileAccess.Write => Samba2StreamMode.Write,
				FileAccess.ReadWrite => Samba2StreamMode.ReadWrite,
				_ => Samba2StreamMode.Read
			};
			// The stream receives the same handle, so it is the stream that closes it.
			return new Samba2Stream(state.fs, mode, handle, length);
		}, (path, access, fileShare, fs), cancellationToken);
	}

	/// <summary>
	/// Maps the server's attribute bits to System.IO.FileAttributes for an existing non-directory
	/// file.
	/// </summary>
	public async Task<FileAttributes> GetFileAttributes(string path, CancellationToken cancellationToken)
	{
		var fs = await TreeConnect(cancellationToken);

		return await _pipeline.ExecuteAsync(async (state, token) =>
		{
			_logger.LogTrace("Getting last write time for file {File} with SMB.", path);

			// The state path is used here, while the log line above reads the outer parameter;
			// both hold the same value.
			var fsPath = FixPath(state.path);

			object? handle = null;
			NTStatus status;
			try
			{
				(status, handle, var fileStatus) = await state.fs.CreateFile(fsPath,
					AccessMask.GENERIC_READ | AccessMask.SYNCHRONIZE,
					0, ShareAccess.Read | ShareAccess.Write | ShareAccess.Delete, CreateDisposition.FILE_OPEN,
					CreateOptions.FILE_NON_DIRECTORY_FILE | CreateOptions.FILE_SYNCHRONOUS_IO_NONALERT,
					null, token);

				// Throws only when the status is not success and the reported file status is not
				// FILE_OPENED.
				if (status != NTStatus.STATUS_SUCCESS &&
					fileStatus != FileStatus.FILE_OPENED)
				{
					throw new Samba2Exception(status, fileStatus, "An error occurred while getting last write time on a file on the samba share: Could not access the file.", fsPath);
				}

				(status, var result) = await state.fs.GetFileInformationAsync(handle, FileInformationClass.FileBasicInformation, token);
				if (status != NTStatus.STATUS_SUCCESS)
				{
					throw new Samba2Exception(status, "An error occurred while getting last write time on a file on the samba share: Could not get file information.", fsPath);
				}

				// The cast assumes the server answered with the basic information class that was
				// requested.
				var basicInformation = (FileBasicInformation)result;

				// The numeric cast keeps the raw bits, so each SMB attribute lands on the
				// System.IO flag with the same value.
				var attributes = (FileAttributes)basicInformation.FileAttributes;
				// Starts empty and copies the listed flags one by one, so bits outside this list
				// are not returned.
				FileAttributes fileAttributes = FileAttributes.None;

				if (attributes.HasFlag(FileAttributes.Archive))
				{
					fileAttributes |= FileAttributes.Archive;
				}
				if (attributes.HasFlag(FileAttributes.Compressed))
				{
					fileAttributes |= FileAttributes.Compressed;
				}
				if (attributes.HasFlag(FileAttributes.Device))
				{
					fileAttributes |= FileAttributes.Device;
				}
				if (attributes.HasFlag(FileAttributes.Directory))
				{
					fileAttributes |= FileAttributes.Directory;
				}
				if (attributes.HasFlag(FileAttributes.Encrypted))
				{
					fileAttributes |= FileAttributes.Encrypted;
				}
				if (attributes.HasFlag(FileAttributes.Hidden))
				{
					fileAttributes |= FileAttributes.Hidden;
				}
				if (attributes.HasFlag(FileAttributes.IntegrityStream))
				{
					fileAttributes |= FileAttributes.IntegrityStream;
				}
				if (attributes.HasFlag(FileAttributes.NotContentIndexed))
				{
					fileAttributes |= FileAttributes.NotContentIndexed;
				}
				if (attributes.HasFlag(FileAttributes.None))
				{
					fileAttributes |= FileAttributes.None;
				}
				if (attributes.HasFlag(FileAttributes.Normal))
				{
					fileAttributes |= FileAttributes.Normal;
				}
				if (attributes.HasFlag(FileAttributes.NoScrubData))
				{
					fileAttributes |= FileAttributes.NoScrubData;
				}
				if (attributes.HasFlag(FileAttributes.Offline))
				{
					fileAttributes |= FileAttributes.Offline;
				}
				if (attributes.HasFlag(FileAttributes.ReadOnly))
				{
					fileAttributes |= FileAttributes.ReadOnly;
				}
				if (attributes.HasFlag(FileAttributes.ReparsePoint))
				{
					fileAttributes |= FileAttributes.ReparsePoint;
				}
				if (attributes.HasFlag(FileAttributes.SparseFile))
				{
					fileAttributes |= FileAttributes.SparseFile;
				}
				if (attributes.HasFlag(FileAttributes.System))
				{
					fileAttributes |= FileAttributes.System;
				}
				if (attributes.HasFlag(FileAttributes.Temporary))
				{
					fileAttributes |= FileAttributes.Temporary;
				}
				// Returned from inside try, so the handle is closed in finally before the caller
				// gets the value.
				return fileAttributes;
			}
			finally
			{
				if (handle != null)
				{
					status = await state.fs.CloseFileAsync(handle, token);
					if (status != NTStatus.STATUS_SUCCESS)
					{
						throw new Samba2Exception(status, "An error occurred while getting last write time on a file on the samba share: Could not close file.", fsPath);
					}
				}
			}

		}, (path, fs), cancellationToken);
	}

	/// <summary>
	/// Returns a write stream for the file, creating it first when needed; any existing content is
	/// truncated.
	/// </summary>
	public async Task<Stream> WriteToFile(string filename, CancellationToken cancellationToken)
	{
		// The tree connect runs once, outside the retries below.
		var fs = await TreeConnect(cancellationToken);

		return await _pipeline.ExecuteAsync(async (state, token) =>
		{
			_logger.LogTrace("Writing file {File} with SMB.", state.filename);

			var path = FixPath(state.filename);

			// FileExists runs its own retry pipeline, so it is retried inside each attempt of this
			// one.
			var existing = await FileExists(state.filename, token);

			// Creates an empty file with FILE_CREATE when none exists; the later open then finds
			// it.
			if (!existing)
				await CreateFile(state.filename, token);

			// FILE_OVERWRITE_IF replaces an existing file's content and creates a missing one;
			// read sharing lets others read while this stream writes.
			var (status, handle, fileStatus) = await state.fs.CreateFile(path, AccessMask.GENERIC_READ | AccessMask.GENERIC_WRITE, 0, ShareAccess.Read, CreateDisposition.FILE_OVERWRITE_IF, CreateOptions.FILE_NON_DIRECTORY_FILE | CreateOptions.FILE_SEQUENTIAL_ONLY, null, token);
			if (status != NTStatus.STATUS_SUCCESS)
			{
				throw new Samba2Exception(status, fileStatus, "An error occurred while opening a file on the samba share while trying to open file for writing.", state.filename);
			}

			// No length is passed, unlike ReadFromFile, since the file has just been truncated.
			return new Samba2Stream(state.fs, Samba2StreamMode.Write, handle);
		}, (fs, filename), cancellationToken);
	}

	/// <summary>
	/// Reads the file's end-of-file value, which is its size in bytes, through an already open
	/// handle.
	/// </summary>
	private async Task<long> GetFileInfo(ISMBFileStore fileStore, FileStatus fileStatus, object handle, string path, CancellationToken cancellationToken)
	{
		(var status, var result) = await fileStore.GetFileInformationAsync(handle, FileInformationClass.FileAllInformation, cancellationToken);
		// The file status is passed only so the error carries the open result.
		if (status != NTStatus.STATUS_SUCCESS)
		{
			throw new Samba2Exception(status, fileStatus, "An error occurred while opening a file on the samba share while getting file information.", path);
		}

		// A result of any other type is not an error: a warning is logged and 0 is used as the
		// size.
		if (result is FileAllInformation fileInfo)
		{
			return fileInfo.StandardInformation.EndOfFile;
		}

		_logger.LogWarning("Failed to get file information for file {path}", path);
		return 0;
	}


	/// <summary>
	/// Changes only the last write time of an existing file; the other fields keep the values just
	/// read.
	/// </summary>
	public async Task SetLastWriteTimeUtc(string path, DateTime lastModificationTimeUtc, CancellationToken cancellationToken)
	{
		var fs = await TreeConnect(cancellationToken);

		await _pipeline.ExecuteAsync(async (state, token) =>
		{
			_logger.LogTrace("Setting last write time for file {File} with SMB.", state.path);

			// The file must already exist, since FILE_OPEN is used.
			var filePath = FixPath(state.path);

			object? handle = null;
			NTStatus status;
			try
			{
				(status, handle, var fileStatus) = await state.fs.CreateFile(
					filePath,
					AccessMask.GENERIC_READ | AccessMask.GENERIC_WRITE | AccessMask.SYNCHRONIZE,
					0, ShareAccess.Read | ShareAccess.Write | ShareAccess.Delete, CreateDisposition.FILE_OPEN,
					CreateOptions.FILE_NON_DIRECTORY_FILE | CreateOptions.FILE_SYNCHRONOUS_IO_NONALERT,
					null, token);

				// Same rule as the other opens: throws only when both the status and the file
				// status show failure.
				if (status != NTStatus.STATUS_SUCCESS &&
					fileStatus != FileStatus.FILE_OPENED)
				{
					throw new Samba2Exception(status, fileStatus, "An error occurred while updating write time on a file on the samba share: Could not access file for writing.", filePath);
				}

				(status, var result) = await state.fs.GetFileInformationAsync(handle, FileInformationClass.FileBasicInformation, token);
				if (status != NTStatus.STATUS_SUCCESS)
				{
					throw new Samba2Exception(status, "An error occurred while updating write time on a file on the samba share: Could not get file information", filePath);
				}

				// Read first and written back whole, so creation, access and change times and
				// attributes go back unchanged.
				var basicInformation = (FileBasicInformation)result;

				// Sets the new UTC time on the structure read from the server.
				basicInformation.LastWriteTime = new SetFileTime(state.lastModificationTimeUtc);

				// Needs the GENERIC_WRITE right requested when the file was opened.
				status = await state.fs.SetFileInformationAsync(handle, basicInformation, token);
				if (status != NTStatus.STATUS_SUCCESS)
				{
					throw new Samba2Exception(status, "An error occurred while updating write time on a file on the samba share: Could not set file information", filePath);
				}
			}
			finally
			{
				if (handle != null)
				{
					status = await state.fs.CloseFileAsync(handle, token);
					if (status != NTStatus.STATUS_SUCCESS)
					{
						throw new Samba2Exception(status, "An error occurred while updating write time on a file on the samba share: ", filePath);
					}
				}
			}

		}, (fs, path, lastModificationTimeUtc), cancellationToken);
	}

	/// <summary>
	/// Creates an empty file and closes it at once; used by WriteToFile when the file is missing.
	/// </summary>
	private async Task CreateFile(string path, CancellationToken cancellationToken)
	{
		_logger.LogTrace("Creating empty file {File} with SMB.", path);

		// Fixes the path itself, so callers pass the path as received.
		path = FixPath(path);

		var fs = await TreeConnect(cancellationToken);

		object? handle = null;
		NTStatus status;
		try
		{
			(status, handle, var fileStatus) = await fs.CreateFile(
				path,
				AccessMask.GENERIC_READ | AccessMask.GENERIC_WRITE | AccessMask.SYNCHRONIZE,
				0, ShareAccess.Read | ShareAccess.Write | ShareAccess.Delete, CreateDisposition.FILE_CREATE,
				CreateOptions.FILE_NON_DIRECTORY_FILE | CreateOptions.FILE_SYNCHRONOUS_IO_NONALERT,
				null, cancellationToken);

			// FILE_CREATE fails on an existing file, so this error is expected only if the file
			// appeared after the existence check.
			if (status != NTStatus.STATUS_SUCCESS &&
				fileStatus != FileStatus.FILE_OPENED)
			{
				throw new Samba2Exception(status, fileStatus, "An error occurred while creating file on the samba share: Could not access the file.", path);
			}
		}
		finally
		{
			if (handle != null)
			{
				status = await fs.CloseFileAsync(handle, cancellationToken);
				if (status != NTStatus.STATUS_SUCCESS)
				{
					throw new Samba2Exception(status, "An error occurred while creating file on the samba share: Could not close the file.", path);
				}
			}
		}
	}

	/// <summary>
	/// Reads the last write time of an existing file and returns it as a UTC DateTime.
	/// </summary>
	public async Task<DateTime> GetLastWriteTimeUtc(string path, CancellationToken cancellationToken)
	{
		var fs = await TreeConnect(cancellationToken);

		return await _pipeline.ExecuteAsync(async (state, token) =>
		{
			_logger.LogTrace("Getting last write time for file {File} with SMB.", path);

			var fsPath = FixPath(state.path);

			object? handle = null;
			NTStatus status;
			try
			{
				(status, handle, var fileStatus) = await state.fs.CreateFile(fsPath,
					AccessMask.GENERIC_READ | AccessMask.SYNCHRONIZE,
					0, ShareAccess.Read | ShareAccess.Write | ShareAccess.Delete, CreateDisposition.FILE_OPEN,
					CreateOptions.FILE_NON_DIRECTORY_FILE | CreateOptions.FILE_SYNCHRONOUS_IO_NONALERT,
					null, token);

				if (status != NTStatus.STATUS_SUCCESS &&
					fileStatus != FileStatus.FILE_OPENED)
				{
					throw new Samba2Exception(status, fileStatus, "An error occurred while getting last write time on a file on the samba share: Could not access the file.", fsPath);
				}

				(status, var result) = await state.fs.GetFileInformationAsync(handle, FileInformationClass.FileBasicInformation, token);
				if (status != NTStatus.STATUS_SUCCESS)
				{
					throw new Samba2Exception(status, "An error occurred while getting last write time on a file on the samba share: Could not get file information.", fsPath);
				}

				var basicInformation = (FileBasicInformation)result;

				// Goes through the Windows file-time form so the result has UTC kind, unaffected
				// by the local time zone.
				var lastWriteTimeUtc = DateTime.FromFileTimeUtc(basicInformation.LastWriteTime.ToFileTimeUtc());

				return lastWriteTimeUtc;
			}
			finally
			{
				if (handle != null)
				{
					status = await state.fs.CloseFileAsync(handle, token);
					if (status != NTStatus.STATUS_SUCCESS)
					{
						throw new Samba2Exception(status, "An error occurred while getting last write time on a file on the samba share: Could not close file.", fsPath);
					}
				}
			}
		}, (path, fs), cancellationToken);
	}

	/// <summary>
	/// Disposal only closes the connection; errors from Close propagate to the caller.
	/// </summary>
	public async ValueTask DisposeAsync()
	{
		await Close();
	}

	/// <summary>
	/// Deletes one file by marking it delete-pending and closing the handle, retried through the
	/// pipeline.
	/// </summary>
	private async Task InternalDeleteFile(ISMBFileStore fs, string path, CancellationToken cancellationToken)
	{
		await _pipeline.ExecuteAsync(async (state, token) =>
		{
			object? handle = null;
			NTStatus status;
			try
			{
				(status, handle, var fileStatus) = await state.fs.CreateFile(
					state.path, AccessMask.DELETE | AccessMask.SYNCHRONIZE, 0, ShareAccess.None,
					CreateDisposition.FILE_OPEN, CreateOptions.FILE_NON_DIRECTORY_FILE | CreateOptions.FILE_SYNCHRONOUS_IO_NONALERT, null, token);

				// A file that does not exist counts as already deleted, so deleting it twice is
				// not an error.
				if (status == NTStatus.STATUS_OBJECT_NAME_NOT_FOUND ||
					status == NTStatus.STATUS_OBJECT_PATH_NOT_FOUND)
					return;

				// An exclusive open fails while another handle is open on the file, and that
				// status is thrown here unless it is one of the retryable ones.
				if (status != NTStatus.STATUS_SUCCESS &&
					fileStatus != FileStatus.FILE_OPENED)
				{
					throw new Samba2Exception(status, fileStatus, "An error occurred while deleting a file on the samba share: Could not access the file to delete it.", state.path);
				}

				FileDispositionInformation fileInfo = new();
				// Delete-pending removes the file once the last handle closes, which happens in
				// finally below.
				fileInfo.DeletePending = true;

				// Needs the DELETE right requested in CreateFile.
				status = await state.fs.SetFileInformationAsync(handle, fileInfo, token);
				if (status != NTStatus.STATUS_SUCCESS)
				{
					throw new Samba2Exception(status, "An error occurred while deleting a file on the samba share: Could not set file disposition information pending delete.", state.path);
				}
			}
			finally
			{
				if (handle != null)
				{
					status = await state.fs.CloseFileAsync(handle, token);
					if (status != NTStatus.STATUS_SUCCESS)
					{
						throw new Samba2Exception(status, "An error occurred while deleting a file on the samba share: Could not close file access.", state.path);
					}
				}
			}
		}, (fs, path), cancellationToken);
	}

	/// <summary>
	/// Deletes one directory the same way as a file, through delete-pending and close.
	/// </summary>
	private async Task InternalDeleteDirectory(ISMBFileStore fs, string path, CancellationToken cancellationToken)
	{
		await _pipeline.ExecuteAsync(async (state, token) =>
		{
			object? handle = null;
			NTStatus status;
			try
			{
				(status, handle, var fileStatus) = await state.fs.CreateFile(
					state.path,
					AccessMask.FILE_READ_ATTRIBUTES | AccessMask.DELETE | AccessMask.SYNCHRONIZE,
					0,
					ShareAccess.Read | ShareAccess.Write | ShareAccess.Delete,
					CreateDisposition.FILE_OPEN,
					CreateOptions.FILE_DIRECTORY_FILE | CreateOptions.FILE_SYNCHRONOUS_IO_NONALERT | CreateOptions.FILE_OPEN_REPARSE_POINT,
					null,
					token);

				// Unlike InternalDeleteFile, a missing directory is not skipped; it throws.
				if (status != NTStatus.STATUS_SUCCESS &&
					fileStatus != FileStatus.FILE_OPENED)
				{
					throw new Samba2Exception(status, fileStatus, "An error occurred while deleting a directory on the samba share: Could not access the directory.", state.path);
				}

				// The directory is removed when the handle closes; RecursiveDelete empties it
				// first for recursive deletes.
				FileDispositionInformation fileInfo = new();
				fileInfo.DeletePending = true;

				status = await state.fs.SetFileInformationAsync(handle, fileInfo, token);
				if (status != NTStatus.STATUS_SUCCESS)
				{
					throw new Samba2Exception(status, "An error occurred while deleting a directory on the samba share: Could not set file information.", state.path);
				}

			}
			finally
			{
				if (handle != null)
				{
					status = await state.fs.CloseFileAsync(handle, token);
					if (status != NTStatus.STATUS_SUCCESS)
					{
						throw new Samba2Exception(status, "An error occurred while deleting a directory on the samba share: Could not close directory handle.", state.path);
					}
				}
			}
		}, (fs, path), cancellationToken);
	}

	/// <summary>
	/// Takes the path split into folder names and creates each missing level, parents first.
	/// </summary>
	private async Task CreateFolders(string[] path, CancellationToken cancellationToken = default)
	{
		var fs = await TreeConnect(cancellationToken);

		// Collects missing prefixes from the longest down, stopping at the first one that exists.
		List<string[]> directoriesToCreate = [];
		for (int i = 0; i < path.Length; i++)
		{
			// Prefix with the last i parts removed: for a, b, c this gives a\b\c, then a\b, then
			// a.
			var pathParts = path.Take(path.Length - i).ToArray();
			var pathToCheck = string.Join('\\', pathParts);

			// For a\b\c with only a present: a\b\c and a\b are missing and added, a exists and
			// stops the loop.
			if (await InternalDirectoryExists(fs, pathToCheck, cancellationToken))
				break;

			directoriesToCreate.Add(pathParts);
		}

		// Reversed so parents come first: a\b is created before a\b\c.
		directoriesToCreate.Reverse();

		// When no prefix exists, every level, down to the first name, is created in order.
		foreach (var pathParts in directoriesToCreate)
		{
			var pathToCreate = string.Join('\\', pathParts);
			await InternalCreateFolder(fs, pathToCreate, cancellationToken);
		}
	}

	/// <summary>
	/// Opens the path as a directory to test whether it exists; shared by DirectoryExists and
	/// CreateFolders.
	/// </summary>
	private async Task<bool> InternalDirectoryExists(ISMBFileStore fs, string path, CancellationToken cancellationToken)
	{
		return await _pipeline.ExecuteAsync(async (state, token) =>
		{
			object? handle = null;
			NTStatus status;
			try
			{
				(status, handle, var fileStatus) = await state.fs.CreateFile(
					state.path,
					AccessMask.FILE_READ_DATA | AccessMask.SYNCHRONIZE,
					0, ShareAccess.Read | ShareAccess.Write | ShareAccess.Delete, CreateDisposition.FILE_OPEN,
					CreateOptions.FILE_DIRECTORY_FILE | CreateOptions.FILE_SYNCHRONOUS_IO_NONALERT,
					null, token);

				// Only these two statuses mean absent; any other failure throws after retries.
				if (status == NTStatus.STATUS_OBJECT_NAME_NOT_FOUND ||
					status == NTStatus.STATUS_OBJECT_PATH_NOT_FOUND)
				{
					return false;
				}

				// Anything besides success and the not-found statuses throws rather than returning
				// false.
				if (status != NTStatus.STATUS_SUCCESS)
				{
					throw new Samba2Exception(status, fileStatus, "An error occurred while checking if a folder exists on the samba share: Could not access the directory.", state.path);
				}

				return true;
			}
			finally
			{
				if (handle != null)
				{
					status = await state.fs.CloseFileAsync(handle, token);
					if (status != NTStatus.STATUS_SUCCESS)
					{
						throw new Samba2Exception(status, "An error occurred while checking if a folder exists on the samba share: Could not close file handle.", state.path);
					}
				}
			}
		}, (fs, path), cancellationToken);
	}

	/// <summary>
	/// Creates a single directory whose parent must already exist.
	/// </summary>
	private async Task InternalCreateFolder(ISMBFileStore fs, string pathString, CancellationToken cancellationToken)
	{
		await _pipeline.ExecuteAsync(async (state, token) =>
		{
			object? handle = null;
			NTStatus status;
			try
			{
				(status, handle, var fileStatus) = await state.fs.CreateFile(
					state.pathString,
					AccessMask.FILE_APPEND_DATA |
					AccessMask.SYNCHRONIZE,
					0, ShareAccess.Read | ShareAccess.Write | ShareAccess.Delete, CreateDisposition.FILE_CREATE,
					CreateOptions.FILE_DIRECTORY_FILE | CreateOptions.FILE_SYNCHRONOUS_IO_NONALERT, null, token);

				// FILE_CREATE fails on an existing directory, so this throws if the folder is
				// already there.
				if (status != NTStatus.STATUS_SUCCESS)
				{
					throw new Samba2Exception(status, fileStatus, "An error occurred while creating a folder on the samba share: Could not access the directory.", state.pathString);
				}
			}
			finally
			{
				if (handle != null)
				{
					status = await state.fs.CloseFileAsync(handle, token);
					if (status != NTStatus.STATUS_SUCCESS)
					{
						throw new Samba2Exception(status, "An error occurred while creating a folder on the samba share: Could not close directory handle.", state.pathString);
					}
				}
			}
		}, (fs, pathString), cancellationToken);
	}

	/// <summary>
	/// Deletes depth-first: subfolders first, then this folder's files, then the folder itself, so
	/// each directory is empty when marked for deletion.
	/// </summary>
	private async Task RecursiveDelete(ISMBFileStore fs, string path, CancellationToken cancellationToken)
	{
		// Hidden entries are included so that none is left behind to block deletion.
		var folders = await InternalEnumerateDirectories(fs, path, true, cancellationToken);
		foreach (var folder in folders)
		{
			await RecursiveDelete(fs, path + "\\" + folder, cancellationToken);
		}

		// Files are listed after subfolders are gone; each file is deleted on its own through the
		// retry pipeline.
		var files = await InternalEnumerateFiles(fs, path, true, cancellationToken);
		foreach (var file in files)
		{
			await InternalDeleteFile(fs, path + "\\" + file.Name, cancellationToken);
		}

		// Last step, once the folder is empty.
		await InternalDeleteDirectory(fs, path, cancellationToken);
	}

	/// <summary>
	/// Lists the files directly in a folder; unlike InternalEnumerateDirectories it runs without
	/// the retry pipeline, so it throws on the first failure.
	/// </summary>
	private async Task<FileDescription[]> InternalEnumerateFiles(ISMBFileStore fs, string path, bool includeHidden, CancellationToken cancellationToken)
	{
		object? handle = null;
		NTStatus status;
		try
		{
			(status, handle, var fileStatus) = await fs.CreateFile(
							path,
							AccessMask.GENERIC_READ,
							0, ShareAccess.Read | ShareAccess.Write | ShareAccess.Delete, CreateDisposition.FILE_OPEN,
							CreateOptions.FILE_DIRECTORY_FILE, null, cancellationToken);

			// Any failure, including a missing folder, throws.
			if (status != NTStatus.STATUS_SUCCESS)
			{
				throw new Samba2Exception(status, fileStatus, "An error occurred while enumerating files on the samba share: Could not access the directory.", path);
			}

			(status, var results) = await fs.QueryDirectory(handle, "*", FileInformationClass.FileDirectoryInformation, cancellationToken);
			// STATUS_NO_MORE_FILES is accepted as a valid end of the listing, not as an error.
			if (status != NTStatus.STATUS_SUCCESS &&
				status != NTStatus.STATUS_NO_MORE_FILES)
			{
				throw new Samba2Exception(status, "An error occurred while enumerating files on the samba share: Could not query the directory.", path);
			}

			// Keeps entries without the directory bit, filters hidden files unless asked, and
			// drops the "." and ".." entries.
			var files = results
				.Cast<FileDirectoryInformation>()
				.Where(e => !e.FileAttributes.HasFlag(SMBLibrary.FileAttributes.Directory) &&
							EvaluateHidden(e, includeHidden) &&
							e.FileName != "." &&
							e.FileName != "..")
				.Select(e => new FileDescription(e.FileName, e.EndOfFile, e.LastWriteTime));

			// Materialized before the handle is closed in finally.
			return files.ToArray();
		}
		finally
		{
			if (handle != null)
			{
				status = await fs.CloseFileAsync(handle, cancellationToken);
				if (status != NTStatus.STATUS_SUCCESS)
				{
					throw new Samba2Exception(status, "An error occurred while enumerating files on the samba share: Could not close directory handle.", path);
				}
			}
		}
	}

	/// <summary>
	/// Lists the names of subfolders directly in a folder, retried through the pipeline.
	/// </summary>
	private async Task<IEnumerable<string>> InternalEnumerateDirectories(ISMBFileStore fs, string path, bool includeHidden, CancellationToken cancellationToken)
	{
		return await _pipeline.ExecuteAsync(async (state, token) =>
		{
			object? handle = null;
			NTStatus status;
			try
			{
				(status, handle, var fileStatus) = await state.fs.CreateFile(
					state.path,
					AccessMask.GENERIC_READ,
					0, ShareAccess.Read | ShareAccess.Write | ShareAccess.Delete,
					CreateDisposition.FILE_OPEN, CreateOptions.FILE_DIRECTORY_FILE, null, token);

				if (status != NTStatus.STATUS_SUCCESS)
				{
					throw new Samba2Exception(status, fileStatus, "An error occurred while enumerating directories on the samba share: Could not access the directory.", state.path);
				}

				(status, var results) = await state.fs.QueryDirectory(handle, "*", FileInformationClass.FileDirectoryInformation, token);
				// As in file enumeration, STATUS_NO_MORE_FILES counts as success.
				if (status != NTStatus.STATUS_SUCCESS && status != NTStatus.STATUS_NO_MORE_FILES)
				{
					throw new Samba2Exception(status, "An error occurred while enumerating directories on the samba share: Could not query the directory.", state.path);
				}

				// Keeps only entries with the directory bit, minus hidden ones unless requested
				// and minus "." and "..".
				var folders = results.Cast<FileDirectoryInformation>()
					.Where(e => e.FileAttributes.HasFlag(SMBLibrary.FileAttributes.Directory) && EvaluateHidden(e, state.includeHidden) && e.FileName != "." && e.FileName != "..");

				// Deferred, but it only reads fields of the results already returned, so it makes
				// no further calls on the closed handle.
				return folders.Select(e => e.FileName);
			}
			finally
			{
				if (handle != null)
				{
					status = await state.fs.CloseFileAsync(handle, token);
					if (status != NTStatus.STATUS_SUCCESS)
					{
						throw new Samba2Exception(status, "An error occurred while enumerating directories on the samba share: Could not close directory handle.", state.path);
					}
				}
			}
		}, (fs, path, includeHidden), cancellationToken);
	}

	/// <summary>
	/// True when hidden entries are wanted or the entry lacks the hidden attribute.
	/// </summary>
	private bool EvaluateHidden(FileDirectoryInformation fileDirectoryInformation, bool includeHidden)
	{
		return includeHidden || !fileDirectoryInformation.FileAttributes.HasFlag(SMBLibrary.FileAttributes.Hidden);
	}

	/// <summary>
	/// Every operation passes through here: it ensures a logged-in client, then connects the
	/// configured share once and caches it.
	/// </summary>
	private async Task<ISMBFileStore> TreeConnect(CancellationToken cancellationToken)
	{
		// Open returns only after _client is set, which the null-forgiving use below relies on.
		await Open(cancellationToken);

		// Reuses the cached tree connection; only Close clears it.
		if (_fileShare == null)
		{
			// The tree connect sits outside the retry pipeline, so a failure here throws at once.
			var (status, treeConnectResult) = await _client!.TreeConnectAsync(_config.ShareName, cancellationToken);
			if (status != NTStatus.STATUS_SUCCESS)
			{
				throw new Samba2Exception(status, "An error occurred while connecting to the samba share");
			}

			// Cached only on success, so the next call tries again after a failure.
			_fileShare = treeConnectResult;
		}

		return _fileShare;
	}

	/// <summary>
	/// Turns a UNC path on the configured server and share into the share-relative form used by SMB
	/// calls.
	/// </summary>
	private string FixPath(string fullPath)
	{
		// Paths carry the UNC prefix of the configured server address and share, in any case.
		// For \\srv\share\dir\f.txt with the prefix \\srv\share, the result is dir\f.txt. A path
		// without the prefix is returned unchanged.
		var searchKey = "\\\\" + _config.ServerAddress + "\\" + _config.ShareName;
		if (!fullPath.StartsWith(searchKey, StringComparison.OrdinalIgnoreCase))
			return fullPath;

		// The +1 skips the backslash that follows the share name; the share root itself is "".
		var path = fullPath.Length > searchKey.Length ? fullPath.Substring(searchKey.Length + 1) : "";
		// Removes at most one trailing backslash, so dir\ becomes dir.
		if (path.EndsWith("\\"))
			path = path.Substring(0, path.Length - 1);

		// Returns the empty string for the share root itself.
		return path;
	}
}

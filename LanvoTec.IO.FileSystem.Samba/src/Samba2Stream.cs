/*
 * Presents an SMB file handle as a seekable Stream, with the mode deciding whether it can read,
 * write or both. Position and length are tracked locally. Reads are clipped to the known length
 * and to the store's maximum read size, and writes are split into pieces no larger than the
 * maximum write size. A write that passes the end extends the length, and disposing closes the
 * handle once.
 */
using SMBLibrary;
using SMBLibrary.Client;

namespace LanvoTec.IO.FileSystem.Samba;

public enum Samba2StreamMode
{
	Read,
	Write,
	ReadWrite
}

/// <summary>
/// A stream over an open file handle: reads or writes at the position, in pieces the share
/// accepts, and closes the handle when disposed.
/// </summary>
public class Samba2Stream : Stream
{
	private readonly ISMBFileStore _fileStore;
	private readonly Samba2StreamMode _mode;
	private object? _handle;
	private long _length;
	private long _position;

	public Samba2Stream(ISMBFileStore fileStore, Samba2StreamMode mode, object handle, long length = 0)
	{
		_fileStore = fileStore;
		_mode = mode;
		_handle = handle;
		// With the default length of 0, every read returns 0 bytes, because reads are clipped to
		// _length - _position.
		_length = length;
	}

	public override bool CanRead => _mode != Samba2StreamMode.Write;
	public override bool CanSeek => true;
	public override bool CanWrite => _mode != Samba2StreamMode.Read;
	public override long Length => _length;

	public override long Position
	{
		get => _position;
		// Any value is accepted; at or beyond Length, Read returns 0.
		set => _position = value;
	}

	public override int Read(byte[] buffer, int offset, int count)
	{
		if (!CanRead)
			throw new NotSupportedException("The stream is open for writing.");
		// Example: length 100, position 90, count 4096 and MaxReadSize 65536 give a 10-byte read.
		// Each call reads at most one piece, so callers must loop.
		count = (int)Math.Min(Math.Min(count, _length - _position), _fileStore.MaxReadSize);
		if (count <= 0)
			return 0;
		var status = _fileStore.ReadFile(out var data, _handle, _position, count);
		// The end of the file is reported as zero bytes rather than as an error.
		if (status == NTStatus.STATUS_END_OF_FILE)
			return 0;
		if (status != NTStatus.STATUS_SUCCESS)
			throw new Samba2Exception(status, "An error occurred while reading from a file on the samba share.");
		data.CopyTo(buffer, offset);
		// The position advances by the bytes actually returned, which can be fewer than were asked
		// for.
		_position += data.Length;
		return data.Length;
	}

	public override void Write(byte[] buffer, int offset, int count)
	{
		if (!CanWrite)
			throw new NotSupportedException("The stream is open for reading.");
		while (count > 0)
		{
			// Example: 200000 bytes with MaxWriteSize 65536 go out as 65536, 65536, 65536 and 3392
			// bytes when each piece is fully written. The slice is copied into a new array for
			// each call.
			int piece = (int)Math.Min(count, _fileStore.MaxWriteSize);
			var status = _fileStore.WriteFile(out var written, _handle, _position, buffer.AsSpan(offset, piece).ToArray());
			if (status != NTStatus.STATUS_SUCCESS)
				throw new Samba2Exception(status, "An error occurred while writing to a file on the samba share.");
			// Progress uses the byte count the server reports, so a partial write continues from
			// the next unwritten byte.
			_position += written;
			offset += written;
			count -= written;
			_length = Math.Max(_length, _position);
		}
	}

	public override long Seek(long offset, SeekOrigin origin)
	{
		_position = origin switch
		{
			SeekOrigin.Begin => offset,
			SeekOrigin.Current => _position + offset,
			_ => _length + offset
		};
		return _position;
	}

	/// <summary>
	/// The length changes only when Write passes the end.
	/// </summary>
	public override void SetLength(long value) => throw new NotSupportedException();

	/// <summary>
	/// Nothing is buffered, because each Write is sent to the share at once.
	/// </summary>
	public override void Flush()
	{
	}

	protected override void Dispose(bool disposing)
	{
		if (_handle != null)
		{
			_fileStore.CloseFile(_handle);
			// Clearing the handle keeps a second Dispose from closing it again.
			_handle = null;
		}
		base.Dispose(disposing);
	}
}

/*
 * FileStream that raises an event after each Read and Write and once on closing, reporting the
 * start position, the byte count and the file length. IsClosed makes closing happen only once, and
 * the Can properties report false afterwards. Failed closes the same way but marks the close event
 * as failed, and deletes the file if it was empty.
 */
using System.IO;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Utilities
{
	public class FileWriteEventArgs : FileEventArgs
	{
		public long Written { get; set; }
	}

	public class FileReadEventArgs : FileEventArgs
	{
		public int Read { get; set; }
	}

	public class NotifyingFileStream : FileStream, INotifyingStream
	{
		public event FileReadEventHandler NotifyRead;

		public event FileWriteEventHandler NotifyWrite;

		public event FileEventHandler NotifyClose;

		public bool IsClosed { get; private set; }

		public override bool CanWrite
		{
			get
			{
				return base.CanWrite && !IsClosed;
			}
		}

		public override bool CanRead
		{
			get
			{
				return base.CanRead && !IsClosed;
			}
		}

		public override bool CanSeek
		{
			get
			{
				return base.CanSeek && !IsClosed;
			}
		}

		public NotifyingFileStream(string path, FileMode mode)
			: base(path, mode)
		{
		}

		public NotifyingFileStream(string path, FileMode mode, FileAccess access)
			: base(path, mode, access)
		{
		}

		public NotifyingFileStream(string path, FileMode mode, FileAccess access, FileShare share)
			: base(path, mode, access, share)
		{
		}

		public override int Read(byte[] array, int offset, int count)
		{
			// Position is taken before the read so the event reports where it began; Read is the
			// count actually read, which is 0 at end of file.
			long position = base.Position;
			int read = base.Read(array, offset, count);
			this.NotifyRead?.Invoke(this, new FileReadEventArgs
			{
				Position = position,
				Read = read,
				Size = base.Length
			});
			return read;
		}

		public override void Write(byte[] array, int offset, int count)
		{
			long position = base.Position;
			base.Write(array, offset, count);
			// Written is the position change: 100 before and 150 after gives 50.
			this.NotifyWrite?.Invoke(this, new FileWriteEventArgs
			{
				Position = position,
				Written = base.Position - position,
				Size = base.Length
			});
		}

		public override void Close()
		{
			if (!IsClosed)
			{
				// Position and length are read before base.Close, because the closed stream can no
				// longer report them. Handlers receive the stream already closed.
				long position = base.Position;
				long length = base.Length;
				IsClosed = true;
				base.Close();
				this.NotifyClose?.Invoke(this, new FileEventArgs
				{
					Position = position,
					Size = length
				});
			}
		}

		public void Failed(FileEventCause cause = FileEventCause.Failure, string message = "")
		{
			if (!IsClosed)
			{
				long position = base.Position;
				long length = base.Length;
				IsClosed = true;
				base.Close();
				this.NotifyClose?.Invoke(this, new FileEventArgs
				{
					Position = position,
					Size = length,
					Failed = true,
					Cause = cause,
					Message = message
				});
				// Deletion runs after handlers have seen the event, and only for a file of zero
				// length.
				if (length == 0L && File.Exists(base.Name))
				{
					File.Delete(base.Name);
				}
			}
		}
	}
}

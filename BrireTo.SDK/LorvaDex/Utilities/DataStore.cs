/*
 * Guards one file path with a mutex from LDMutexFactory and holds it during each read, write,
 * delete, existence check and move. Read and Write retry after exceptions with short sleeps
 * instead of throwing. GetStream hands the mutex over to the returned stream, which releases it
 * when the stream closes. Move can rename the file and then switches to a mutex named after the
 * new path. On Windows, MonitorFile adds a directory watcher that refreshes the cached write time
 * and raises Changed.
 */
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using System;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BrireTo.SDK.LorvaDex.Utilities
{
	public class DataStore : IDataStore, IDisposable
	{
		private string _fullPath = string.Empty;

		private bool _isDisposed;

		private FileSystemWatcher _watcher;

		private Mutex _storeMutex;

		private IDisposable _watcherSubModifications;

		private IDisposable _watcherSubRename;

		private bool _monitoringFile;

		/// <summary>
		/// Set by MonitorFile and its watcher callbacks; LastWriteTime returns it only while
		/// _monitoringFile is true.
		/// </summary>
		private DateTime _lastWriteTime;

		public string FullPath => _fullPath;

		public DateTime LastWriteTime
		{
			get
			{
				if (!_monitoringFile)
				{
					return File.GetLastWriteTime(_fullPath);
				}
				return _lastWriteTime;
			}
		}

		public event Func<IDataStore, Task> Changed;

		public virtual bool IsDisposed
		{
			get
			{
				return _isDisposed;
			}
			set
			{
				_isDisposed = value;
			}
		}

		protected virtual void Dispose(bool disposing)
		{
			if (!_isDisposed)
			{
				if (disposing)
				{
					CleanUpWatcher();
					_storeMutex?.Dispose();
					_storeMutex = null;
				}
				_isDisposed = true;
			}
		}

		public void Dispose()
		{
			Dispose(true);
		}

		public DataStore(string fullPath)
		{
			_fullPath = Path.GetFullPath(fullPath);
			Directory.CreateDirectory(Path.GetDirectoryName(fullPath));
			// The mutex name is the raw constructor argument, prefixed with "mtx", with
			// backslashes turned into dashes and colons into equals signs.
			_storeMutex = LDMutexFactory.GetMutex(initiallyOwned: false, "mtx" + fullPath.Replace('\\', '-').Replace(':', '='), out var _);
		}

		public string Read()
		{
			string empty = string.Empty;
			bool flag = false;
			int num = 5;
			// Makes up to 5 tries, 50 ms apart. The result stays empty when the file is missing,
			// when its write time is not before now, or when every try fails.
			while (!flag && num > 0)
			{
				try
				{
					_storeMutex.WaitOne();
					if (File.Exists(_fullPath) && File.GetLastWriteTime(_fullPath) < DateTime.Now)
					{
						using (FileStream stream = new FileStream(_fullPath, FileMode.Open, FileAccess.Read, FileShare.Read))
						{
							empty = new StreamReader(stream).ReadToEnd();
						}
					}
					flag = true;
					continue;
				}
				catch
				{
					Thread.Sleep(50);
					num--;
					continue;
				}
				finally
				{
					_storeMutex.ReleaseMutex();
				}
			}
			return empty;
		}

		public bool Write(string content)
		{
			bool result = false;
			bool flag = !File.Exists(_fullPath);
			bool flag2 = false;
			int num = 10;
			while (!flag2 && num > 0)
			{
				try
				{
					_storeMutex.WaitOne();
					File.WriteAllText(_fullPath, content);
					result = true;
					flag2 = true;
					continue;
				}
				catch
				{
					Thread.Sleep(50);
					num--;
					continue;
				}
				finally
				{
					if (flag)
					{
						// Runs after every attempt, failed ones included, whenever the file was
						// absent before the first attempt.
						_fullPath.GrantAccessToFile();
					}
					_storeMutex.ReleaseMutex();
				}
			}
			return result;
		}

		public Stream GetStream(FileMode mode = FileMode.OpenOrCreate, FileAccess access = FileAccess.Read)
		{
			if (mode == FileMode.CreateNew || mode == FileMode.OpenOrCreate || mode == FileMode.Create)
			{
				access = FileAccess.ReadWrite;
			}
			// The mutex stays held after the return. Only Res_NotifyClose frees it, when the
			// stream closes, so until the caller closes the stream, other threads wait on this
			// store.
			_storeMutex.WaitOne();
			try
			{
				if (!Directory.Exists(Path.GetDirectoryName(_fullPath)))
				{
					Directory.CreateDirectory(Path.GetDirectoryName(_fullPath));
				}
				NotifyingFileStream notifyingFileStream = new NotifyingFileStream(_fullPath, mode, access);
				notifyingFileStream.NotifyClose += Res_NotifyClose;
				return notifyingFileStream;
			}
			catch
			{
				// No stream was opened, so no close will release the mutex.
				_storeMutex.ReleaseMutex();
				throw;
			}
		}

		private void Res_NotifyClose(object sender, FileEventArgs e)
		{
			if (sender is INotifyingStream notifyingStream)
			{
				notifyingStream.NotifyClose -= Res_NotifyClose;
			}
			_storeMutex.ReleaseMutex();
		}

		public void Delete()
		{
			try
			{
				_storeMutex.WaitOne();
				// A missing file is a no-op, and any exception from the delete is swallowed.
				if (File.Exists(_fullPath))
				{
					File.Delete(_fullPath);
				}
			}
			catch
			{
			}
			finally
			{
				_storeMutex.ReleaseMutex();
			}
		}

		public bool Exists()
		{
			try
			{
				_storeMutex.WaitOne();
				return File.Exists(_fullPath);
			}
			finally
			{
				_storeMutex.ReleaseMutex();
			}
		}

		public bool Move(string newPath)
		{
			Mutex sm = _storeMutex;
			try
			{
				sm.WaitOne();
				bool result = false;
				// A path without a root is taken relative to the current file's folder: "b.txt"
				// next to C:\d\a.txt becomes C:\d\b.txt.
				if (string.IsNullOrEmpty(Path.GetPathRoot(newPath)))
				{
					newPath = Path.Combine(Path.GetDirectoryName(_fullPath), newPath);
				}
				Directory.CreateDirectory(Path.GetDirectoryName(newPath));
				newPath = Path.GetFullPath(newPath);
				if (newPath != _fullPath)
				{
					string extension = Path.GetExtension(newPath);
					if (File.Exists(newPath))
					{
						// Finds the first free numbered name: if b.txt and b.1.txt both exist, the
						// file moves to b.2.txt.
						int num = 1;
						while (File.Exists(Path.ChangeExtension(newPath, $"{num}{extension}")))
						{
							num++;
						}
						newPath = Path.ChangeExtension(newPath, $"{num}{extension}");
					}
					if (!File.Exists(newPath))
					{
						// Exists takes the same mutex again on this thread. When the file is not
						// on disk, only the stored path changes, and the move still returns true.
						if (Exists())
						{
							File.Move(_fullPath, newPath);
						}
						_fullPath = newPath;
						result = true;
					}
				}
				return result;
			}
			finally
			{
				// A new mutex is built for the current path, which may have changed, the same way
				// as in the constructor. The old one is then released and disposed.
				_storeMutex = LDMutexFactory.GetMutex(initiallyOwned: false, "mtx" + _fullPath.Replace('\\', '-').Replace(':', '='), out var _);
				sm.ReleaseMutex();
				sm.Dispose();
			}
		}

		public void MonitorFile()
		{
			// Does nothing off Windows, so there LastWriteTime keeps reading the file system.
			if (!string.IsNullOrEmpty(_fullPath) && OSHelpers.IsWindows())
			{
				CleanUpWatcher();
				// Watches the whole folder for files with the same extension; the path checks
				// below drop events for other files.
				_watcher = new FileSystemWatcher(Path.GetDirectoryName(_fullPath), "*" + Path.GetExtension(_fullPath));
				_watcher.NotifyFilter = (NotifyFilters.CreationTime | NotifyFilters.LastWrite | NotifyFilters.FileName);
				// A burst of change events collapses into one, delivered after 1 second with no
				// further events. The tasks returned by Changed handlers are not awaited.
				_watcherSubModifications = Observable.FromEventPattern<FileSystemEventHandler, FileSystemEventArgs>((FileSystemEventHandler h) => _watcher.Changed += h, delegate(FileSystemEventHandler h)
				{
					_watcher.Changed -= h;
				}).Select((System.Reactive.EventPattern<FileSystemEventArgs> x) => x.EventArgs).Throttle(TimeSpan.FromSeconds(1.0))
				.Subscribe(delegate(FileSystemEventArgs e)
				{
					if (e.FullPath == _fullPath)
					{
						_lastWriteTime = File.GetLastWriteTime(_fullPath);
						this.Changed?.Invoke(this);
					}
				});
				_watcherSubRename = Observable.FromEventPattern<RenamedEventHandler, RenamedEventArgs>((RenamedEventHandler h) => _watcher.Renamed += h, delegate(RenamedEventHandler h)
				{
					_watcher.Renamed -= h;
				}).Select((System.Reactive.EventPattern<RenamedEventArgs> x) => x.EventArgs).Throttle(TimeSpan.FromSeconds(1.0))
				.Subscribe(delegate(RenamedEventArgs e)
				{
					// For a rename, FullPath is the new name, so this fires when some file is
					// renamed to this store's path.
					if (e.FullPath == _fullPath)
					{
						_lastWriteTime = File.GetLastWriteTime(_fullPath);
						this.Changed?.Invoke(this);
					}
				});
				_watcher.EnableRaisingEvents = true;
				// Sets the baseline write time; from here on, LastWriteTime returns the cached
				// value.
				_lastWriteTime = File.GetLastWriteTime(_fullPath);
				_monitoringFile = true;
			}
		}

		private void CleanUpWatcher()
		{
			_watcherSubModifications?.Dispose();
			_watcherSubRename?.Dispose();
			if (_watcher != null)
			{
				_watcher.Dispose();
				_watcher = null;
			}
		}
	}
}

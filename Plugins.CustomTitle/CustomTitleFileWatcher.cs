/*
 * Watches one file path and raises Changed when the file is created, changed, renamed or deleted,
 * or when its directory is renamed. Start builds two FileSystemWatcher instances, one filtered to
 * the file inside its directory and one on that directory's parent. Stop tears them down. Both
 * methods take syncRoot, and Start calls Stop first, so a repeated start replaces the watchers.
 * Callbacks filter events by path and call RaiseChanged, which invokes subscribers on the
 * watcher's thread.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Plugins.CustomTitle
{
	public class CustomTitleFileWatcher
	{
		private readonly object syncRoot = new object();

		/// <summary>
		/// Starts as an empty delegate so RaiseChanged can invoke it without a null check;
		/// subscribers are combined onto it.
		/// </summary>
		private EventHandler changedHandler = delegate
		{
		};

		private FileSystemWatcher fileWatcher;

		private FileSystemWatcher parentDirectoryWatcher;

		private readonly string filePath;

		private readonly string fileName;

		private readonly string directoryPath;

		private readonly string parentDirectoryPath;

		public event EventHandler Changed
		{
			// Lock-free add that retries the compare-exchange until no other thread swapped the
			// delegate between reading it and writing it.
			add
			{
				EventHandler current = changedHandler;
				while (true)
				{
					EventHandler original = current;
					EventHandler combined = (EventHandler)Delegate.Combine(original, value);
					current = System.Threading.Interlocked.CompareExchange(ref changedHandler, combined, original);
					if ((object)current == original)
					{
						break;
					}
				}
			}
			remove
			{
				EventHandler current = changedHandler;
				while (true)
				{
					EventHandler original = current;
					EventHandler reduced = (EventHandler)Delegate.Remove(original, value);
					current = System.Threading.Interlocked.CompareExchange(ref changedHandler, reduced, original);
					if ((object)current == original)
					{
						break;
					}
				}
			}
		}

		public CustomTitleFileWatcher(string path)
		{
			filePath = path;
			fileName = System.IO.Path.GetFileName(path);
			directoryPath = System.IO.Path.GetDirectoryName(path);
			// For C:\a\b\title.txt this gives fileName title.txt, directoryPath C:\a\b and
			// parentDirectoryPath C:\a. For a file at a drive root the parent is null, and Start
			// logs the resulting exception.
			parentDirectoryPath = System.IO.Path.GetDirectoryName(directoryPath);
		}

		public void Start()
		{
			lock (syncRoot)
			{
				Stop();
				try
				{
					fileWatcher = new FileSystemWatcher(directoryPath, fileName)
					{
						IncludeSubdirectories = false,
						EnableRaisingEvents = true
					};
					parentDirectoryWatcher = new FileSystemWatcher(parentDirectoryPath)
					{
						IncludeSubdirectories = false,
						EnableRaisingEvents = true
					};
					fileWatcher.Created += OnFileChanged;
					fileWatcher.Changed += OnFileChanged;
					fileWatcher.Renamed += OnFileChanged;
					fileWatcher.Deleted += OnFileChanged;
					parentDirectoryWatcher.Renamed += OnParentDirectoryRenamed;
				}
				catch (Exception exception)
				{
					Oblatix.ManicTime.Shared.Logging.ApplicationLog.WriteError(exception);
				}
			}
		}

		public void Stop()
		{
			lock (syncRoot)
			{
				if (fileWatcher != null)
				{
					// Events are switched off first. The field is nulled afterwards so that
					// OnFileChanged ignores any event already in flight.
					fileWatcher.EnableRaisingEvents = false;
					try
					{
						fileWatcher.Renamed -= OnFileChanged;
						fileWatcher.Deleted -= OnFileChanged;
						fileWatcher.Dispose();
						fileWatcher.Changed -= OnFileChanged;
						fileWatcher.Created -= OnFileChanged;
					}
					catch
					{
					}
					fileWatcher = null;
				}
				if (parentDirectoryWatcher != null)
				{
					parentDirectoryWatcher.EnableRaisingEvents = false;
					try
					{
						parentDirectoryWatcher.Dispose();
						parentDirectoryWatcher.Renamed -= OnParentDirectoryRenamed;
					}
					catch
					{
					}
					parentDirectoryWatcher = null;
				}
			}
		}

		private void OnFileChanged(object sender, FileSystemEventArgs e)
		{
			bool changed;
			lock (syncRoot)
			{
				// Case-insensitive full-path match, so C:\A\Title.txt matches c:\a\title.txt.
				changed = fileWatcher != null && string.Compare(e.FullPath, filePath, StringComparison.CurrentCultureIgnoreCase) == 0;
			}
			// Raised outside the lock: a handler that takes its own lock while another thread holds
			// that lock and calls Stop would otherwise deadlock.
			if (changed)
			{
				RaiseChanged();
			}
		}

		private void OnParentDirectoryRenamed(object sender, RenamedEventArgs e)
		{
			// Fires when the containing directory is renamed away from or back to its watched path
			// while the file exists under the new name, or when the old path equals the file path.
			if ((string.Compare(e.OldFullPath, directoryPath, StringComparison.CurrentCultureIgnoreCase) == 0 && File.Exists(System.IO.Path.Combine(e.FullPath, fileName))) || (string.Compare(e.FullPath, directoryPath, StringComparison.CurrentCultureIgnoreCase) == 0 && File.Exists(System.IO.Path.Combine(e.FullPath, fileName))) || string.Compare(e.OldFullPath, filePath, StringComparison.CurrentCultureIgnoreCase) == 0)
			{
				RaiseChanged();
			}
		}

		private void RaiseChanged()
		{
			changedHandler(this, EventArgs.Empty);
		}
	}
}

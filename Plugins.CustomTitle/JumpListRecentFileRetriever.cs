using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using JumpList.Automatic;
using Oblatix.ManicTime.Shared.Logging;

namespace Plugins.CustomTitle
{
	/// <summary>
	/// Finds the full path of a document that a title rule named only by its file name, in the
	/// automatic jump lists of the user's recently opened files.
	/// </summary>
	public class JumpListRecentFileRetriever
	{
		private readonly string jumpListDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows", "Recent", "AutomaticDestinations");
		private readonly Dictionary<string, AutomaticDestinationWithTimestamp> loadedJumpLists = new Dictionary<string, AutomaticDestinationWithTimestamp>(StringComparer.OrdinalIgnoreCase);

		public bool IsEnabled { get; private set; }

		public void SetIsEnabled(bool isEnabled)
		{
			IsEnabled = isEnabled;
		}

		/// <summary>
		/// Gives the path of the most recently opened file whose name is the group name, or null,
		/// and whether that answer may be cached: not while the application is not running or the
		/// jump lists cannot be read, since a later call may do better.
		/// </summary>
		public (string, bool) GetRecentFilePathDocument(string documentGroupName, int processId)
		{
			try
			{
				using (Process.GetProcessById(processId))
				{
				}
				if (!Directory.Exists(jumpListDirectory))
				{
					return (null, false);
				}
				var entry = Directory.GetFiles(jumpListDirectory, "*.automaticDestinations-ms")
					.Select(LoadJumpList)
					.SelectMany(jumpList => jumpList.AutomaticDestination.DestListEntries)
					.Where(e => string.Equals(Path.GetFileName(e.Path), documentGroupName, StringComparison.OrdinalIgnoreCase))
					.OrderByDescending(e => e.LastModified)
					.FirstOrDefault();
				return (entry?.Path, true);
			}
			catch (Exception ex)
			{
				ApplicationLog.WriteError(ex);
				return (null, false);
			}
		}

		/// <summary>
		/// A jump list is read again only when its file was written after it was last read.
		/// </summary>
		private AutomaticDestinationWithTimestamp LoadJumpList(string file)
		{
			var lastWrite = File.GetLastWriteTimeUtc(file);
			if (!loadedJumpLists.TryGetValue(file, out var loaded) || loaded.Timestamp < lastWrite)
			{
				loaded = new AutomaticDestinationWithTimestamp(new AutomaticDestination(file), lastWrite);
				loadedJumpLists[file] = loaded;
			}
			return loaded;
		}
	}
}

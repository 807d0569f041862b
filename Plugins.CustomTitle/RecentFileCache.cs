using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle
{
	/// <summary>
	/// Remembers the document found for the last application (process, process id and window
	/// title), and counts the jump-list lookups that found nothing for it.
	/// </summary>
	public class RecentFileCache
	{
		private const int MaxJumpListRetries = 3;

		private string applicationKey;
		private DocumentInfo cachedDocument;
		private int jumpListRetries;

		/// <summary>
		/// Gives the cached document while the application is the one it was found for; another
		/// application clears the cache and its retry count.
		/// </summary>
		public DocumentInfo GetOrClearFromCache(ApplicationInfo application)
		{
			var key = GetKey(application);
			if (key != applicationKey)
			{
				applicationKey = key;
				cachedDocument = null;
				jumpListRetries = 0;
			}
			return cachedDocument;
		}

		public void Cache(ApplicationInfo application, DocumentInfo document)
		{
			applicationKey = GetKey(application);
			cachedDocument = document;
		}

		/// <summary>
		/// Counts one more jump-list miss when asked to, and tells whether the retries are used up.
		/// </summary>
		public bool CheckJumpListFileRetryExceeded(bool countRetry)
		{
			if (countRetry)
			{
				jumpListRetries++;
			}
			return jumpListRetries >= MaxJumpListRetries;
		}

		private static string GetKey(ApplicationInfo application)
		{
			return application.ProcessName + "\t" + application.ProcessId + "\t" + application.WindowTitle;
		}
	}
}

/*
 * Derives a document group and document name from a window title, using tab-separated rules from a
 * local and a common rules file that are matched by process name. Rules load lazily on first use
 * and are merged, and a watcher on the local file clears them when it changes, so the next call
 * reloads them. GetDocument, the watcher callback and Dispose share one lock. GetDocument checks a
 * recent-file cache first, then returns the first rule result with a non-empty group name,
 * optionally letting the jump-list retriever supply the document name.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Logging;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle
{
	[DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.DontClearCache, CallOrder = 11)]
	public class CustomTitleRetreiver : IDocumentRetreiver, IDisposable
	{
		public string GetCommonRulesFilePath()
		{
			return Path.Combine(commonRulesDir, "Custom titles and documents.txt");
		}

		public string GetLocalRulesFilePath()
		{
			return Path.Combine(localRulesDir, "Custom titles and documents.txt");
		}

		string LocalRulesFilePath
		{
			get
			{
				if (localRulesFilePath == null)
				{
					// The path must be stored before CreateFileWatcher runs, because that method
					// reads this property again; in the reverse order the getter would recurse.
					localRulesFilePath = GetLocalRulesFilePath();
					CreateFileWatcher();
				}
				return localRulesFilePath;
			}
		}

		string CommonRulesFilePath
		{
			get { return commonRulesFilePath ?? (commonRulesFilePath = GetCommonRulesFilePath()); }
		}

		RuleEntry[] Rules
		{
			// Local rules come first, so they are tried before common rules for the same process.
			// RuleEntry does not override equality, so Union keeps identical lines from both files
			// as separate entries. A null here, set by watcher_Changed, forces both files to be
			// read again.
			get { return rules ?? (rules = LoadRules(LocalRulesFilePath).Union(LoadRules(CommonRulesFilePath)).ToArray()); }
		}

		private readonly string commonRulesDir;
		private readonly string localRulesDir;
		private readonly JumpListRecentFileRetriever jumpListRecentFileRetriever;
		private readonly RecentFileCache recentFileCache;
		private readonly object lockObject = new object();
		private CustomTitleFileWatcher watcher;
		private string localRulesFilePath;
		private string commonRulesFilePath;
		private RuleEntry[] rules;

		public CustomTitleRetreiver(string commonRulesDir, string localRulesDir, JumpListRecentFileRetriever jumpListRecentFileRetriever)
		{
			this.commonRulesDir = commonRulesDir;
			this.localRulesDir = localRulesDir;
			this.jumpListRecentFileRetriever = jumpListRecentFileRetriever;
			recentFileCache = new RecentFileCache();
		}

		public DocumentInfo GetDocument(ApplicationInfo application)
		{
			lock (lockObject)
			{
				if (Rules != null)
				{
					// A cached result is returned as is, before any rule is evaluated.
					var cachedDocument = recentFileCache.GetOrClearFromCache(application);
					if (cachedDocument != null)
					{
						return cachedDocument;
					}
					// Rules are tried in file order, with the process name compared
					// case-insensitively. A rule that yields an empty group name falls through to
					// the next one.
					foreach (var rule in Rules.Where(r => string.Equals(application.ProcessName, r.ProcessName, StringComparison.InvariantCultureIgnoreCase)))
					{
						string documentGroupName = "";
						if (rule.GroupReplacement != null)
						{
							// The group name is the whole title with every match replaced, and
							// unmatched text is kept. For example, pattern "(.*) - Editor" with
							// "$1" turns "a.txt - Editor" into "a.txt". A title with no match
							// skips the rule.
							if (!TryReplace(application.WindowTitle, rule.TitlePattern, rule.GroupReplacement, out string groupName))
							{
								continue;
							}
							documentGroupName = groupName;
						}
						else
						{
							// Takes the first capture group whose trimmed text is non-empty. A
							// pattern with no capture groups leaves the name empty, so the rule is
							// skipped at the check below.
							var documentGroupNameMatch = Regex.Match(application.WindowTitle, rule.TitlePattern);
							if (documentGroupNameMatch.Success && documentGroupNameMatch.Groups.Count >= 2)
							{
								for (int i = 1; i < documentGroupNameMatch.Groups.Count; ++i)
								{
									documentGroupName = documentGroupNameMatch.Groups[i].ToString().Trim();
									if (!string.IsNullOrEmpty(documentGroupName))
									{
										break;
									}
								}
							}
						}

						string documentName;
						if (rule.NamePattern != null)
						{
							if (rule.NameReplacement != null)
							{
								if (!TryReplace(application.WindowTitle, rule.NamePattern, rule.NameReplacement, out string name))
								{
									continue;
								}
								documentName = name;
							}
							else
							{
								var documentNameMatch = Regex.Match(application.WindowTitle, rule.NamePattern);
								if (documentNameMatch.Success && documentNameMatch.Groups.Count >= 2)
								{
									documentName = "";
									for (int i = 1; i < documentNameMatch.Groups.Count; ++i)
									{
										documentName = documentNameMatch.Groups[i].ToString().Trim();
										if (!string.IsNullOrEmpty(documentName))
										{
											break;
										}
									}
								}
								else
								{
									documentName = "";
								}
							}
						}
						else
						{
							// With no name pattern, the document name repeats the group name.
							documentName = documentGroupName;
						}

						if (!string.IsNullOrEmpty(documentGroupName))
						{
							if (jumpListRecentFileRetriever.IsEnabled)
							{
								(string retrievedDocumentName, bool isCacheable) = jumpListRecentFileRetriever.GetRecentFilePathDocument(documentGroupName, application.ProcessId.Value);
								cachedDocument = new DocumentInfo
								{
									DocumentGroupName = documentGroupName,
									DocumentName = retrievedDocumentName ?? documentName,
									DocumentType = "Custom title"
								};
								// The result is always returned, but it is cached only if
								// cacheable and either a path was found or
								// CheckJumpListFileRetryExceeded(true) returns true. Otherwise the
								// next call repeats the lookup.
								if (isCacheable && (retrievedDocumentName != null || recentFileCache.CheckJumpListFileRetryExceeded(true)))
								{
									recentFileCache.Cache(application, cachedDocument);
								}
							}
							else
							{
								cachedDocument = new DocumentInfo
								{
									DocumentGroupName = documentGroupName,
									DocumentName = documentName,
									DocumentType = "Custom title"
								};
								recentFileCache.Cache(application, cachedDocument);
							}
							return cachedDocument;
						}
					}
				}
				return null;
			}
		}

		/// <summary>
		/// One rules-file line. NamePattern and both replacements are null when their column is
		/// missing or blank.
		/// </summary>
		private class RuleEntry
		{
			public string ProcessName { get; set; }
			public string TitlePattern { get; set; }
			public string NamePattern { get; set; }
			public string GroupReplacement { get; set; }
			public string NameReplacement { get; set; }
		}

		private bool TryReplace(string windowTitle, string regexPattern, string replacementString, out string result)
		{
			int matchIndex = 0;
			// Regex.Replace returns the input unchanged when nothing matches, so counting
			// evaluator calls is what tells a match apart from an identical result.
			result = Regex.Replace(windowTitle, regexPattern, m =>
			{
				matchIndex++;
				return m.Result(replacementString);
			});
			return matchIndex > 0; // Using a dirty trick to return true when a replacement occurs.
		}

		public void Dispose()
		{
			lock (lockObject)
			{
				StopFileWatcher();
			}
		}

		/// <summary>
		/// Failures are only logged, so rules still load but no longer reload when the local file
		/// changes.
		/// </summary>
		void CreateFileWatcher()
		{
			try
			{
				StopFileWatcher();
				watcher = new CustomTitleFileWatcher(LocalRulesFilePath);
				watcher.Start();
				watcher.Changed += watcher_Changed;
			}
			catch (Exception ex)
			{
				ApplicationLog.WriteError(ex);
			}
		}

		void StopFileWatcher()
		{
			if (watcher != null)
			{
				watcher.Stop();
				watcher.Changed -= watcher_Changed;
				watcher = null;
			}
		}

		void watcher_Changed(object sender, EventArgs e)
		{
			lock (lockObject)
			{
				// Only the rules are dropped; entries already in the recent-file cache stay.
				rules = null;
			}
		}

		static RuleEntry[] LoadRules(string filePath)
		{
			try
			{
				string content = "";
				// A missing file leaves content empty, which yields zero rules.
				IOHelper.PerformIOActionWithRetry(() =>
				{
					if (File.Exists(filePath))
					{
						content = File.ReadAllText(filePath, Encoding.UTF8);
					}
				});
				// Lines starting with ";" are skipped, and a tab must appear after the first
				// character, so the process name is never empty. For example, "notepad\t(.*) -
				// Notepad" gives process "notepad" and that title pattern.
				return content.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries)
					.Where(s => !s.StartsWith(";") && s.IndexOfAny(new[] { '\t' }) > 0)
					.Select(s =>
					{
						string[] parts = s.Split('\t');
						return new RuleEntry
						{
							ProcessName = parts[0].Trim(),
							TitlePattern = parts[1].Trim(),
							NamePattern = GetRulePart(parts, 2),
							GroupReplacement = GetRulePart(parts, 3),
							NameReplacement = GetRulePart(parts, 4)
						};
					})
					.ToArray();
			}
			catch (Exception ex)
			{
				// Any read or parse failure is logged and that file contributes no rules.
				ApplicationLog.WriteError(ex);
				return new RuleEntry[0];
			}
		}

		internal static string GetRulePart(string[] values, int index) // Using this function to return null when there's no value at the given index.
		{
			if (values.Length <= index)
			{
				return null;
			}
			string stringToTrim = values[index];
			string trimmed = stringToTrim == null ? null : stringToTrim.Trim();
			if (trimmed == null || string.IsNullOrEmpty(trimmed))
			{
				return null; // Return null if the string is empty or composed with white spaces.
			}
			return trimmed;
		}
	}
}

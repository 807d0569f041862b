/*
 * Recognises Revu.exe and KrakenStudio.exe windows, parses a document name from the window title
 * and looks it up in Revu's binary document index. The index lives under local app data, and both
 * its path and its cache key come from the product major version. Each parsed index is cached per
 * version. The file is reparsed only when its last write time changes. Any step that cannot
 * resolve a document returns null, and exceptions are logged rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Logging;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Oblatix.ManicTime.Shared.Helpers;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;

namespace Plugins.BluebeamRevu
{
	[DocumentRetreiver(
		DocumentCacheOption = DocumentCacheOption.ProcessNameNotNecessary )]
	public class BluebeamRevuRetriever : DocumentRetreiverBase
	{
		protected override bool CheckForProcess( ApplicationInfo application )
		{
			var processName = application.ProcessName;
			if ( processName is null )
			{
				return false;
			}

			// The comparison ignores case, and a null process name is rejected just above.
			return processName.IsAnyOfIgnoringCase(
				"Revu.exe",
				"KrakenStudio.exe" );
		}

		protected override DocumentInfo? GetDocumentInfo( ApplicationInfo application )
		{
			// Both the index path and the cache key depend on the major version, so without it no
			// lookup is possible.
			if ( !application.ProductMajorPart.HasValue )
			{
				return null;
			}

			try
			{
				string? fileName = ParseFileName( application.WindowTitle );
				if ( fileName is null )
				{
					return null;
				}

				// This must run before _loadedIndex is read so the cache matches the current index
				// file for this version.
				RetreiveFilesFromIndex( application.ProductMajorPart.Value );
				// Index keys are file names without extension. Trailing hyphens left by title
				// parsing are removed before lookup.
				var indexKey = fileName.TrimEnd( '-' );

				IReadOnlyDictionary<string, DocumentRecord>? documents = _loadedIndex.GetValueOrDefault( application.ProductMajorPart.Value );
				var document = documents?.GetValueOrDefault( indexKey );
				if ( document is null )
				{
					ApplicationLog.WriteInfo( $"Document \"{fileName}\" was not found in the BB index" );
					return null;
				}
				else
					return CreateDocumentInfo( document );
			}
			catch ( Exception ex )
			{
				ApplicationLog.WriteError( ex );
				return null;
			}
		}

		/// <summary>
		/// Holds the index file's last write time from the last parse, per major version, so an
		/// unchanged file is not reread.
		/// </summary>
		private readonly Dictionary<int, DateTime> _prevIndexRetrieveMap = new(); // ProductMajorPart => Last Write
		/// <summary>
		/// Maps each major version to its parsed index, keyed by file name without extension. An
		/// empty dictionary marks a missing file, so that error is logged only once.
		/// </summary>
		private readonly Dictionary<int, IReadOnlyDictionary<string, DocumentRecord>>
			_loadedIndex = new(); // ProductMajorPart => DocName = > DocInfo

		private string? ParseFileName( string? windowTitle )
		{
			if ( string.IsNullOrEmpty( windowTitle ) )
			{
				return null;
			}

			// The text after the last hyphen is tried first. The text before a hyphen is used only
			// when this gives null.
			var match = GetMatch(
				@"([^-]+)$",
				windowTitle );

			// "Book1.pdf*  - Revu 20"
			match ??= GetMatch(
				@"([^-]+)-",
				windowTitle );

			return match;
		}

		/// <summary>
		/// Returns the trimmed text of the first capture group. An exception from the regex is
		/// logged and gives null.
		/// </summary>
		private static string? GetMatch( string regexPattern, string windowTitle )
		{
			Match matchResult;
			try
			{
				matchResult = Regex.Match( windowTitle, regexPattern );
			}
			catch ( Exception ex )
			{
				ApplicationLog.WriteError( ex );
				return null;
			}

			if ( !matchResult.Success
				&& matchResult.Groups.Count < 2 )
			{
				return null;
			}

			return matchResult.Groups.Cast<Group>().Skip( 1 ).Select( group => group.ToString().Trim() )
				.FirstOrDefault();
		}

		private void RetreiveFilesFromIndex( int productMajorPart )
		{
			var indexFile = new FileInfo( GetIndexFileName( productMajorPart ) );
			if ( !indexFile.Exists )
			{
				// A missing file keeps any index already loaded for this version.
				if ( !_loadedIndex.ContainsKey( productMajorPart ) )
				{
					ApplicationLog.WriteError( $"BB index file does not exist: \"{indexFile.FullName}\"" );
					_loadedIndex.Add( productMajorPart, ReadOnlyDictionary<string, DocumentRecord>.Empty );
				}

				return;
			}

			// When no time is stored, GetValueOrDefault yields the default DateTime. The loaded
			// check beside it is what decides a first load.
			if ( _loadedIndex.GetValueOrDefault( productMajorPart ) != null
				&& indexFile.LastWriteTimeUtc == _prevIndexRetrieveMap.GetValueOrDefault( productMajorPart ) )
			{
				return; // No new data available
			}

			// Names can repeat across folders, so grouping keeps the newest record and
			// ToDictionary never sees a duplicate key. For example, Plan.pdf written at 10:00 in
			// one folder and at 12:00 in another keeps the 12:00 record.
			_loadedIndex[ productMajorPart ] =
				ReadIndexFile( indexFile )
					.Select( doc => new { Name = Path.GetFileNameWithoutExtension( doc.FileName ), Document = doc } )
					.GroupBy( item => item.Name )
					.Select( group => group.OrderByDescending( item => item.Document.LastWriteUtc ).First() )
					.ToDictionary( item => item.Name, item => item.Document );

			// Save modification time of the indexFile
			_prevIndexRetrieveMap[ productMajorPart ] = indexFile.LastWriteTimeUtc;
		}

		/// <summary>
		/// A read or format error yields an empty array. The cached index then stays empty until
		/// the file's write time changes.
		/// </summary>
		private DocumentRecord[] ReadIndexFile( FileInfo fileInfo )
		{
			try
			{
				using var fileStream = fileInfo.OpenRead();
				using var reader = new BinaryReader( fileStream, Encoding.UTF8 );
				return reader.ReadDocuments();
			}
			catch ( Exception ex )
			{
				ApplicationLog.WriteError( $"Failed to read index file \"{fileInfo.FullName}\"", ex );
				return Array.Empty<DocumentRecord>();
			}
		}

		private DocumentInfo CreateDocumentInfo( DocumentRecord document )
		{
			// The group is the bare file name, while the document name is the full path built from
			// folder and file name.
			return new DocumentInfo
			{
				DocumentGroupName = document.FileName,
				DocumentName = Path.Combine( document.FolderPath, document.FileName ),
				DocumentType = "BB PDF",
			};
		}

		/// <summary>
		/// For example, major version 20 gives LocalAppData\Revu 20\Cache\DocumentIndex.dat.
		/// </summary>
		private string GetIndexFileName( int productMajorPart )
		{
			string localAppData = Environment.GetFolderPath( Environment.SpecialFolder.LocalApplicationData );
			return Path.Combine(
				Path.Combine( localAppData, $"Revu {productMajorPart}" ),
				"Cache\\DocumentIndex.dat" );
		}
	}
}

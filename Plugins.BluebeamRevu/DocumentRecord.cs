/*
 * Holds one immutable index entry as read by DocumentReader. BluebeamRevuRetriever keys entries by
 * file name without extension and keeps the one with the newest LastWriteUtc. It then joins
 * FolderPath and FileName into the document path.
 */
using System;

internal class DocumentRecord
{
	private readonly string _folderPath;
	private readonly string _fileName;
	private readonly DateTime _lastWriteUtc;
	private readonly int _revision;
	private readonly string _title;
	private readonly string _subject;

	public string FolderPath => _folderPath;

	public string FileName => _fileName;

	public DateTime LastWriteUtc => _lastWriteUtc;

	public int Revision => _revision;

	public string Title => _title;

	public string Subject => _subject;

	public DocumentRecord( string folderPath,
		string fileName,
		DateTime lastWriteUtc,
		int revision,
		string title,
		string subject )
	{
		_folderPath = folderPath;
		_fileName = fileName;
		_lastWriteUtc = lastWriteUtc;
		_revision = revision;
		_title = title;
		_subject = subject;
	}
}

using System;
using System.IO;
using System.Linq;

internal static class DocumentReader
{
	/// <summary>
	/// Reads the binary document index file of Bluebeam Revu.
	/// Structure:
	/// Unused = 4
	/// Records Count = 4
	/// Unused = 8
	/// Per record: Unused = 8, flag = 1, then
	/// [Folder Path]
	/// [File Name]
	/// [Last write]
	/// [Revision]
	/// [Title]
	/// [Subject]
	/// </summary>
	public static DocumentRecord[] ReadDocuments( this BinaryReader reader )
	{
		reader.ReadUInt32();

		var recordsCount = reader.ReadUInt32();

		reader.ReadInt64();

		return Enumerable.Range( 1, (int)recordsCount ).Select( _ =>
			{
				reader.ReadInt64();

				// flag
				reader.ReadBoolean();

				return reader.ReadIndexItem();
			} )
			.ToArray();
	}

	private static DocumentRecord ReadIndexItem( this BinaryReader reader )
	{
		var folderPath = reader.ReadString();
		var fileName = reader.ReadString();
		var lastWriteUtc = new DateTime( reader.ReadInt64() );

		var revision = reader.ReadInt32();

		var title = reader.ReadString();

		var subject = reader.ReadString().Trim();

		return new DocumentRecord( folderPath,
			fileName,
			lastWriteUtc,
			revision,
			title,
			subject );
	}
}

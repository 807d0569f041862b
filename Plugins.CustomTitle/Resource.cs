using System;

namespace Plugins.CustomTitle
{
	/// <summary>
	/// Texts the part writes to disk.
	/// </summary>
	public static class Resource
	{
		/// <summary>
		/// The rules file without rules: comment lines explaining the tab-separated columns.
		/// </summary>
		public static readonly string EmptyConfigContent = string.Join(Environment.NewLine,
			"; Custom titles and documents: one rule a line, columns separated by tabs.",
			"; Lines starting with ; are comments. Local rules are tried before common ones.",
			"; 1: process name (required), e.g. notepad",
			"; 2: window title pattern (required, regular expression); its first non-empty group is the document group",
			"; 3: document name pattern (optional); its first non-empty group is the document name, else the group is used",
			"; 4: document group replacement (optional): the title with each match of column 2 replaced by this",
			"; 5: document name replacement (optional): the title with each match of column 3 replaced by this",
			"");
	}
}

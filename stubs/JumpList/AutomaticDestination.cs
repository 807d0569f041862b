// Stand-in for the JumpList library's AutomaticDestination: one application's automatic jump list,
// the files it opened recently. Parsing the real binary jump-list format would outgrow its only
// caller, so this stand-in reads a plain text file instead: one entry a line,
// "<last opened, ISO 8601><TAB><full path>".
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace JumpList.Automatic
{
    public class AutomaticDestination
    {
        public AutomaticDestination(string sourceFile)
        {
            SourceFile = sourceFile;
            DestListEntries = File.ReadAllLines(sourceFile)
                .Select(line => line.Split('\t', 2))
                .Where(fields => fields.Length == 2)
                .Select(fields => new DestListEntry(fields[1].Trim(), DateTimeOffset.Parse(fields[0], CultureInfo.InvariantCulture)))
                .ToList();
        }

        public string SourceFile { get; }

        public List<DestListEntry> DestListEntries { get; }
    }

    public class DestListEntry
    {
        public DestListEntry(string path, DateTimeOffset lastModified)
        {
            Path = path;
            LastModified = lastModified;
        }

        public string Path { get; }

        public DateTimeOffset LastModified { get; }
    }
}

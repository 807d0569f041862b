/*
 * Checks a plugin that turns a process name and window title into a document, driven through a
 * TestHost. Each test writes tab-separated rule lines into the plugin's local or common rules file
 * before Start. It then calls Track, which returns the document's group name, name and type, or
 * null. Other tests cover taking over an older rules file at start, picking up edits while the
 * plugin runs, and a jump-list lookup, switched on by a setting, that turns a bare file name into
 * a full path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using HostStandIn;
using Plugins.CustomTitle;
using Xunit;

namespace Tests;

public class CustomTitleTests
{
    /// <summary>
    /// The local and the common rules use the same file name; only the folder differs.
    /// </summary>
    private const string RulesFile = "Custom titles and documents.txt";
    private static readonly string Nl = Environment.NewLine;

    /// <summary>
    /// Settings default to none, and the plugin type tells TestHost which plugin to load.
    /// </summary>
    private static TestHost Host(IReadOnlyDictionary<string, string> settings = null) => new(settings, typeof(CustomTitlePlugin));

    /// <summary>
    /// Local rules sit in the plugin's content folder under the host's data folder, and common
    /// rules sit in its assembly folder. A test writes either one before Start, so the plugin reads
    /// it when it starts.
    /// </summary>
    private static string LocalRules(TestHost host) => Path.Combine(PluginHost.ContentDirOf(host.DataDir, typeof(CustomTitlePlugin).Assembly), RulesFile);
    private static string CommonRules(TestHost host) => Path.Combine(PluginHost.AssemblyDirOf(host.DataDir, typeof(CustomTitlePlugin).Assembly), RulesFile);

    [Fact]
    public void Local_rules_come_before_common_ones_and_replacements_apply()
    {
        using var host = Host();
        File.WriteAllText(LocalRules(host), "; comment\tline" + Nl + "editor\t(\\w+) - Editor" + Nl + "no tab here" + Nl
            + "viewer\tView: (.+)\t\\[(.+)\\]\t  \t\t" + Nl
            + "cad\t(\\w+)\\.dwg\t(\\w+)\\.dwg.*\tProject $1\tC:\\cad\\$1.dwg" + Nl);
        File.WriteAllText(CommonRules(host), "editor\t(\\w+) - Editor\t\tcommon" + Nl);
        host.Start();

        var local = host.Track("editor", "notes - Editor");
        Assert.Equal(("notes", "notes", "Custom title"), (local.DocumentGroupName, local.DocumentName, local.DocumentType));
        // A title that the regex does not match gives null, not a fallback document.
        Assert.Null(host.Track("editor", "untitled"));
        Assert.Null(host.Track("no tab here", "anything"));
        // The title regex captures "plan [C:\plans\plan.pdf]" as the group, and the name regex
        // captures the text between the brackets as the name.
        var viewer = host.Track("viewer", "View: plan [C:\\plans\\plan.pdf]");
        Assert.Equal(("plan [C:\\plans\\plan.pdf]", "C:\\plans\\plan.pdf"), (viewer.DocumentGroupName, viewer.DocumentName));
        // Replacements run over the whole title. "(\w+)\.dwg" with "Project $1" turns "bracket.dwg
        // - CAD" into "Project bracket - CAD". "(\w+)\.dwg.*" matches up to the end of the title,
        // so "C:\cad\$1.dwg" yields exactly "C:\cad\bracket.dwg".
        var cad = host.Track("cad", "bracket.dwg - CAD");
        Assert.Equal(("Project bracket - CAD", "C:\\cad\\bracket.dwg"), (cad.DocumentGroupName, cad.DocumentName));
    }

    [Fact]
    public void On_start_the_old_rules_file_is_moved_in_or_the_template_written()
    {
        // A "Custom titles.txt" placed directly in the data folder is taken over at start: the
        // file is deleted and its rules still work.
        using (var moved = Host())
        {
            File.WriteAllText(Path.Combine(moved.DataDir, "Custom titles.txt"), "editor\t(\\w+) - Editor" + Nl);
            moved.Start();
            Assert.False(File.Exists(Path.Combine(moved.DataDir, "Custom titles.txt")));
            Assert.Equal("notes", moved.Track("editor", "notes - Editor").DocumentName);
        }
        // When the old file holds the empty template content, the local rules file ends up with
        // exactly that content.
        using (var empty = Host())
        {
            File.WriteAllText(Path.Combine(empty.DataDir, "Custom titles.txt"), Resource.EmptyConfigContent);
            empty.Start();
            Assert.False(File.Exists(Path.Combine(empty.DataDir, "Custom titles.txt")));
            Assert.Equal(Resource.EmptyConfigContent, File.ReadAllText(LocalRules(empty)));
        }
    }

    [Fact]
    public void Editing_the_local_rules_changes_the_next_answer()
    {
        // No rules file is written yet, so the first lookup misses.
        using var host = Host().Start();
        Assert.Null(host.Track("editor", "notes - Editor"));

        File.WriteAllText(LocalRules(host), "editor\t(\\w+) - Editor" + Nl);

        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (host.Track("editor", "draft - Editor") == null && DateTime.UtcNow < deadline)
            Thread.Sleep(100);
        Assert.Equal("notes", host.Track("editor", "notes - Editor")?.DocumentGroupName);
    }

    [Fact]
    public void With_the_setting_on_the_jump_list_gives_the_full_path_and_a_miss_is_retried_then_cached()
    {
        // Each run gets a fresh folder for the jump lists. On non-Windows .NET, the application
        // data folder follows XDG_CONFIG_HOME, so the lookup reads from here.
        var config = Path.Combine(Path.GetTempPath(), "plugin-tests", Guid.NewGuid().ToString("N"));
        var jumpLists = Path.Combine(config, "Microsoft", "Windows", "Recent", "AutomaticDestinations");
        Directory.CreateDirectory(jumpLists);
        File.WriteAllText(Path.Combine(jumpLists, "app.automaticDestinations-ms"),
            "2024-01-01T10:00:00Z\t/old/notes.txt" + Nl + "2025-01-01T10:00:00Z\t/work/notes.txt" + Nl);
        // The variable is process-wide, so its earlier value is kept and restored in finally.
        var previous = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        try
        {
            // This setting switches the jump-list lookup on; the key is spelled exactly as the
            // plugin reads it.
            using var host = Host(new Dictionary<string, string> { ["Custom title:jump list app title cache eanbled"] = "true" });
            // "(\S+)" keeps the extension, so the captured name is "notes.txt", which matches a
            // jump-list path ending.
            File.WriteAllText(LocalRules(host), "editor\t(\\S+) - Editor" + Nl);
            host.Start();
            // Track gets the test process's own id for the jump-list lookup.
            var pid = Environment.ProcessId;

            Assert.Equal("/work/notes.txt", host.Track("editor", "notes.txt - Editor", pid).DocumentName);

            // A miss gives the title's name and is looked up again until the retries are used up.
            Assert.Equal("todo.txt", host.Track("editor", "todo.txt - Editor", pid).DocumentName);
            File.AppendAllText(Path.Combine(jumpLists, "app.automaticDestinations-ms"), "2026-01-01T10:00:00Z\t/work/todo.txt" + Nl);
            // Moving the write time ahead marks the file as changed, so the next lookup reads it
            // again.
            File.SetLastWriteTimeUtc(Path.Combine(jumpLists, "app.automaticDestinations-ms"), DateTime.UtcNow.AddMinutes(1));
            Assert.Equal("/work/todo.txt", host.Track("editor", "todo.txt - Editor", pid).DocumentName);

            Assert.Equal("draft.txt", host.Track("editor", "draft.txt - Editor", pid).DocumentName);
            Assert.Equal("draft.txt", host.Track("editor", "draft.txt - Editor", pid).DocumentName);
            Assert.Equal("draft.txt", host.Track("editor", "draft.txt - Editor", pid).DocumentName);
            File.AppendAllText(Path.Combine(jumpLists, "app.automaticDestinations-ms"), "2026-02-01T10:00:00Z\t/work/draft.txt" + Nl);
            File.SetLastWriteTimeUtc(Path.Combine(jumpLists, "app.automaticDestinations-ms"), DateTime.UtcNow.AddMinutes(2));
            Assert.Equal("draft.txt", host.Track("editor", "draft.txt - Editor", pid).DocumentName);
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", previous);
        }
    }
}

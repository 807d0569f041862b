/*
 * Tests document retrievers through a TestHost. The Revu tests write a binary document index into
 * a per-test local application data folder and check that the name from a window title is looked
 * up there, with the newest matching record winning. The COM-based Acrobat and Inventor retrievers
 * are checked to give null quietly when COM is not available.
 */
using System;
using System.IO;
using System.Text;
using Plugins.Acrobat;
using Plugins.AutoDeskInventor;
using Plugins.BluebeamRevu;
using Xunit;

namespace Tests;

/// <summary>
/// These tests change a process-wide environment variable, and xUnit does not run tests of one
/// collection in parallel with each other.
/// </summary>
[Collection("LocalApplicationData")]
public class BluebeamRevuTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own folder.
    /// </summary>
    private readonly string _localAppData = Path.Combine(Path.GetTempPath(), "plugin-tests", Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The value is read before the constructor overwrites it, and Dispose puts it back.
    /// </summary>
    private readonly string _previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    public BluebeamRevuTests()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _localAppData);
    }

    /// <summary>Writes Revu's document index in the layout DocumentReader reads, where GetIndexFileName looks.</summary>
    private void WriteIndex(int major, params (string folder, string file, DateTime written)[] records)
    {
        // On non-Windows .NET, LocalApplicationData follows XDG_DATA_HOME, so the index lands in
        // this test's folder; major selects the "Revu N" folder.
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), $"Revu {major}", "Cache\\DocumentIndex.dat");
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        using var writer = new BinaryWriter(File.Create(path), Encoding.UTF8);
        // The header is a zero uint, the record count and a zero long.
        writer.Write(0u);
        writer.Write((uint)records.Length);
        writer.Write(0L);
        foreach (var (folder, file, written) in records)
        {
            writer.Write(0L);
            writer.Write(true);
            writer.Write(folder);
            writer.Write(file);
            writer.Write(written.Ticks);
            writer.Write(1);
            writer.Write("title");
            writer.Write(" subject ");
        }
    }

    [Fact]
    public void Document_of_the_window_title_comes_from_the_index_newest_first()
    {
        // Two records are named plan.pdf, and the 2024 one wins, giving /projects/plan.pdf.
        WriteIndex(20, ("/old", "plan.pdf", new DateTime(2020, 1, 1)), ("/projects", "plan.pdf", new DateTime(2024, 1, 1)), ("/x", "other.pdf", DateTime.Now));
        using var host = new TestHost(typeof(BluebeamRevuRetriever)).Start();

        var document = host.Track("Revu.exe", "Bluebeam Revu x64 - plan", major: 20);

        Assert.Equal("plan.pdf", document.DocumentGroupName);
        Assert.Equal(Path.Combine("/projects", "plan.pdf"), document.DocumentName);
        Assert.Equal("BB PDF", document.DocumentType);
        Assert.Null(host.Track("Revu.exe", "Bluebeam Revu x64 - missing", major: 20));
        // The title is not resolved without major 20, nor for a different process name.
        Assert.Null(host.Track("Revu.exe", "Bluebeam Revu x64 - plan"));
        Assert.Null(host.Track("notepad.exe", "Bluebeam Revu x64 - plan", major: 20));
    }

    [Fact]
    public void No_index_file_gives_no_document()
    {
        using var host = new TestHost(typeof(BluebeamRevuRetriever)).Start();

        // An index exists for no version at all, so version 21 finds no file and gives null.
        Assert.Null(host.Track("Revu.exe", "Bluebeam Revu x64 - plan", major: 21));
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previous);
    }
}

public class ComDocumentTrackerTests
{
    [Fact]
    public void Without_com_Acrobat_and_Inventor_give_no_document_and_no_exception()
    {
        // Without COM, both lookups return null instead of throwing out of Track.
        using var host = new TestHost(typeof(AcrobatRetreiver), typeof(InventorRetriever)).Start();

        Assert.Null(host.Track("Acrobat", "plan.pdf - Adobe Acrobat"));
        Assert.Null(host.Track("Inventor", "Autodesk Inventor - Bracket.ipt"));
    }
}

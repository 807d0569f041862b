/*
 * Builds a plugin host in its own temporary data directory, with settings, host services and each
 * given part's assembly loaded. Start is a separate, chainable step, so tests can prepare files or
 * settings first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HostStandIn;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Tests;

/// <summary>Loads parts the way the host does, in a fresh data directory.</summary>
public sealed class TestHost : IDisposable
{
    public TestHost(IReadOnlyDictionary<string, string> settings, params Type[] parts)
    {
        // A new GUID for each host keeps tests from sharing settings or token files.
        DataDir = Path.Combine(Path.GetTempPath(), "plugin-tests", Guid.NewGuid().ToString("N"));
        Settings = new GlobalAppSettings(DataDir, settings);
        Host = new PluginHost(DataDir);
        Host.Services.AddHostServices(Settings);
        foreach (var part in parts)
            Host.Load(part.Assembly);
    }

    public TestHost(params Type[] parts) : this(null, parts)
    {
    }

    public string DataDir { get; }
    public GlobalAppSettings Settings { get; }
    public PluginHost Host { get; }

    public TestHost Start()
    {
        Host.Start();
        return this;
    }

    public DocumentInfo Track(string process, string title, int? pid = null, int? major = null) =>
        Host.GetDocument(new ApplicationInfo { ProcessName = process, ProcessId = pid, WindowTitle = title, ProductMajorPart = major });

    public void Dispose()
    {
        Host.Dispose();
        // Files still held open would make the delete fail. That failure is ignored, which leaves
        // the directory behind.
        try { Directory.Delete(DataDir, true); } catch (IOException) { }
    }
}

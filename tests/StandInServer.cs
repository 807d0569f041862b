/*
 * Runs the StandInServices web app on a loopback port, with its data read from a temporary JSON
 * file.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Builder;

namespace Tests;

/// <summary>The stand-in services, in-process on a free loopback port, serving the given data.</summary>
public sealed class StandInServer : IDisposable
{
    private readonly WebApplication _app;
    private readonly string _dataFile = Path.GetTempFileName();

    public StandInServer(string json, string url = "http://127.0.0.1:0", params string[] args)
    {
        File.WriteAllText(_dataFile, json);
        // Port 0 in the default URL lets the system choose a free port, which Url then reads from
        // the started app.
        _app = StandInServices.Server.Build(_dataFile, new[] { "--urls", url }.Concat(args).ToArray());
        _app.StartAsync().Wait();
        Url = _app.Urls.First();
    }

    public string Url { get; }

    public void Dispose()
    {
        _app.StopAsync().Wait();
        File.Delete(_dataFile);
    }
}

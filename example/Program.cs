// Does the host application's part: loads every plug-in part and calls what they registered.
// dotnet run --project example -- [--data DIR] [--set "name=value"]... track
using System;
using System.Collections.Generic;
using System.IO;
using HostStandIn;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Common.Plugins.Timelines.Tags;
using Oblatix.ManicTime.Common.Servers.ServerTags;
using Oblatix.ManicTime.Common.TagSources;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Oblatix.ManicTime.Shared.AppSettings;

var settings = new Dictionary<string, string>();
var dataDir = Path.GetFullPath("data");
var rest = new List<string>();
for (var i = 0; i < args.Length; i++)
{
    if (args[i] == "--set" && i + 1 < args.Length)
    {
        var pair = args[++i].Split('=', 2);
        settings[pair[0]] = pair.Length > 1 ? pair[1] : "";
    }
    else if (args[i] == "--data" && i + 1 < args.Length)
        dataDir = Path.GetFullPath(args[++i]);
    else
        rest.Add(args[i]);
}

using var host = new PluginHost(dataDir);
host.Services.AddHostServices(new GlobalAppSettings(dataDir, settings));
foreach (var part in new[]
         {
             typeof(Plugins.Acrobat.AcrobatRetreiver), typeof(Plugins.BluebeamRevu.BluebeamRevuRetriever),
             typeof(Plugins.AutoDeskInventor.InventorRetriever), typeof(Plugins.CustomTitle.CustomTitlePlugin),
             typeof(Plugins.Socket.SocketDocumentRetreiver), typeof(ServerTagSource),
         })
    host.Load(part.Assembly);
host.Start();
Console.Error.WriteLine($"data directory: {dataDir}");

switch (rest.Count > 0 ? rest[0] : "")
{
    case "track":
        string line;
        while ((line = Console.In.ReadLine()) != null)
        {
            var fields = line.Split('\t');
            if (fields.Length < 3)
                continue;
            var application = new ApplicationInfo
            {
                ProcessName = fields[0],
                ProcessId = int.TryParse(fields[1], out var pid) ? pid : null,
                WindowTitle = fields[2],
                ProductMajorPart = fields.Length > 3 && int.TryParse(fields[3], out var major) ? major : null,
            };
            var document = host.GetDocument(application);
            var status = host.GetStatus(new ActiveProcess { ProcessName = application.ProcessName, ProcessId = application.ProcessId });
            Console.WriteLine((document == null
                ? $"{application.ProcessName}: no document"
                : $"{application.ProcessName}: group={document.DocumentGroupName} name={document.DocumentName} type={document.DocumentType}"
                  + (document.Title == null ? "" : $" title={document.Title}")) + (status == null ? "" : $" status={status}"));
        }
        break;
    case "tags":
        var hub = host.Provider.GetRequiredService<IEventHub>();
        hub.Subscribe<ServerTagSourceServerBeforeChangeEvent>(e => Console.WriteLine($"server changes: {e.OldServerUrl ?? "(none)"} -> {e.NewServerUrl}"));
        hub.Subscribe<ServerTagCacheUpdatedEvent>(e => Console.WriteLine($"tag cache updated from {e.Server.Url}: {e.Error?.ToString() ?? "ok"}"));
        host.InitializeTagSources(new Dictionary<Type, string> { [typeof(ServerTagSource)] = "ManicTime.TagSource.ServerTags" });
        var tagSources = host.Provider.GetRequiredService<TagSourceService>();
        var cache = host.Provider.GetRequiredService<ITagSourceCache>();
        foreach (var instance in tagSources.GetTagSourceInstances())
        {
            tagSources.GetLiveInstance(instance.Id).RunUpdate();
            Console.WriteLine($"instance {instance.Id} {instance.Name}, cache timestamp {cache.GetTimestamp(instance.Id)}");
            foreach (var item in cache.GetItems(instance.Id))
                Console.WriteLine($"  [{string.Join("] [", item.Tags)}]{(item.Notes == null ? "" : " notes: " + item.Notes)}{(item.IsApproved ? " approved" : "")}");
        }
        break;
    default:
        Console.Error.WriteLine("usage: [--data DIR] [--set \"name=value\"]... track | tags");
        return 2;
}
return 0;

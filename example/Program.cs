// Does the host application's part: loads every plug-in part and calls what they registered.
// dotnet run --project example -- [--data DIR] [--set "name=value"]... track
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using HostStandIn;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Common.Plugins.Timelines.Tags;
using Oblatix.ManicTime.Common.Servers.ServerTags;
using Oblatix.ManicTime.Common.TagSources;
using Oblatix.ManicTime.Plugins.Activities;
using Oblatix.ManicTime.Shared.DayStartShifting;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Oblatix.ManicTime.Shared.AppSettings;

// Filled from every --set pair and handed to the host's settings.
var settings = new Dictionary<string, string>();
var dataDir = Path.GetFullPath("data");
var rest = new List<string>();
for (var i = 0; i < args.Length; i++)
{
    if (args[i] == "--set" && i + 1 < args.Length)
    {
        // Splits at the first '=' only, so "a=b=c" sets a to "b=c". A pair without '=' sets its
        // name to an empty value.
        var pair = args[++i].Split('=', 2);
        settings[pair[0]] = pair.Length > 1 ? pair[1] : "";
    }
    else if (args[i] == "--data" && i + 1 < args.Length)
        dataDir = Path.GetFullPath(args[++i]);
    else
        rest.Add(args[i]);
}

// The host is disposed when the program leaves its top-level code, on every return path.
using var host = new PluginHost(dataDir);
// Host services are registered before any part is loaded, so parts can depend on them.
host.Services.AddHostServices(new GlobalAppSettings(dataDir, settings));
// Each type serves only to reach its assembly; the host loads whatever each assembly registers.
foreach (var part in new[]
         {
             typeof(Plugins.Acrobat.AcrobatRetreiver), typeof(Plugins.BluebeamRevu.BluebeamRevuRetriever),
             typeof(Plugins.AutoDeskInventor.InventorRetriever), typeof(Plugins.CustomTitle.CustomTitlePlugin),
             typeof(Plugins.Socket.SocketDocumentRetreiver), typeof(ServerTagSource),
             typeof(ClientPlugins.Timelines.OutlookCalendar.OutlookCalendarPlugin), typeof(ClientPlugins.Timelines.GoogleCalendar.GoogleCalendarPlugin),
             typeof(ClientPlugins.Timelines.ExchangeCalendar.ExchangeCalendarPlugin),
         })
    host.Load(part.Assembly);
// Called once every part is loaded.
host.Start();
Console.Error.WriteLine($"data directory: {dataDir}");

// The first argument left after the options picks the command. An unknown command or none prints
// usage and exits with 2.
switch (rest.Count > 0 ? rest[0] : "")
{
    case "track":
        string line;
        // Reads tab-separated lines until standard input ends: process name, process id, window
        // title and an optional major version. Lines with fewer than three fields are skipped. A
        // process id or version that is not an integer becomes null.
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
            // Asks the registered status providers about the same process, so a line shows both
            // answers.
            var status = host.GetStatus(new ActiveProcess { ProcessName = application.ProcessName, ProcessId = application.ProcessId });
            Console.WriteLine((document == null
                ? $"{application.ProcessName}: no document"
                : $"{application.ProcessName}: group={document.DocumentGroupName} name={document.DocumentName} type={document.DocumentType}"
                  + (document.Title == null ? "" : $" title={document.Title}")) + (status == null ? "" : $" status={status}"));
        }
        break;
    case "timeline":
        // With a source-type argument only that type is listed. For each type it tells which of
        // the six registrations exist.
        var registry = host.Timelines();
        foreach (var name in registry.SourceTypes.Keys.Where(n => rest.Count < 2 || n == rest[1]))
            Console.WriteLine($"source type {name}: timeline type {registry.TimelineTypes.ContainsKey(name)}, timeline factory {registry.TimelineFactories.ContainsKey(name)}, "
                + $"entity factory {registry.EntityFactories.ContainsKey(name)}, activity fetcher {registry.ActivityFetchers.ContainsKey(name)}, "
                + $"day view loader {registry.DayViewLoaders.ContainsKey(name)}, add-timeline wizard {registry.AddTimelineViewModelFactories.ContainsKey(name)}");
        // Loading needs a source type, a timeline JSON file, and from and to times; with fewer,
        // only the listing runs.
        if (rest.Count < 5)
            break;
        var timeline = host.CreateTimeline(rest[1], File.ReadAllText(rest[2]));
        // Invariant culture, so the times parse the same whatever the machine's locale.
        DateTime from = DateTime.Parse(rest[3], CultureInfo.InvariantCulture), to = DateTime.Parse(rest[4], CultureInfo.InvariantCulture);
        // The day view reports a failure as an error value instead of throwing, so its activities
        // and the per-day fetches below still run.
        var (result, error) = host.LoadDayView(timeline, from, to);
        Console.WriteLine($"day view {from:yyyy-MM-dd HH:mm} - {to:yyyy-MM-dd HH:mm}: " + (error == null ? "" : $"failed: {error.GetBaseException().Message}"));
        foreach (var activity in result?.Activities ?? Array.Empty<Activity>())
            Print(activity);
        // Days are counted after taking off the day-start shift. The loop covers start day up to
        // but not including end day, and at least the start day. For example, start day 10 and end
        // day 12 fetch days 10 and 11.
        var dayShift = settingsSnapshot(host).GetDayStartShift();
        for (var day = (from - dayShift).ToDayNumber(); day < (to - dayShift).ToDayNumber() || day == (from - dayShift).ToDayNumber(); day++)
        {
            Console.WriteLine($"activities of {day.AsStartDateTime(dayShift):yyyy-MM-dd}:");
            try
            {
                // A failing day is reported and the loop goes on to the next.
                foreach (var activity in host.FetchActivities(timeline, day, day))
                    Print(activity);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"  failed: {ex.GetBaseException().Message}");
            }
        }
        break;
    case "tags":
        // Subscribing before the tag sources start means events from the first update are printed
        // too.
        var hub = host.Provider.GetRequiredService<IEventHub>();
        hub.Subscribe<ServerTagSourceServerBeforeChangeEvent>(e => Console.WriteLine($"server changes: {e.OldServerUrl ?? "(none)"} -> {e.NewServerUrl}"));
        hub.Subscribe<ServerTagCacheUpdatedEvent>(e => Console.WriteLine($"tag cache updated from {e.Server.Url}: {e.Error?.ToString() ?? "ok"}"));
        host.InitializeTagSources(new Dictionary<Type, string> { [typeof(ServerTagSource)] = "ManicTime.TagSource.ServerTags" });
        var tagSources = host.Provider.GetRequiredService<TagSourceService>();
        var cache = host.Provider.GetRequiredService<ITagSourceCache>();
        foreach (var instance in tagSources.GetTagSourceInstances())
        {
            // Each instance is updated before its cache is read, so the output shows fresh items
            // or the update's error event.
            tagSources.GetLiveInstance(instance.Id).RunUpdate();
            Console.WriteLine($"instance {instance.Id} {instance.Name}, cache timestamp {cache.GetTimestamp(instance.Id)}");
            foreach (var item in cache.GetItems(instance.Id))
                Console.WriteLine($"  [{string.Join("] [", item.Tags)}]{(item.Notes == null ? "" : " notes: " + item.Notes)}{(item.IsApproved ? " approved" : "")}");
        }
        break;
    default:
        Console.Error.WriteLine("usage: [--data DIR] [--set \"name=value\"]... track | tags | timeline [<source type> <timeline.json> <from> <to>]");
        return 2;
}
return 0;

// Reads the settings as they are at the time of the call.
static IGlobalAppSettingsSnapshot settingsSnapshot(PluginHost host) => host.Provider.GetRequiredService<GlobalAppSettings>().GetSnapshot();

// The group colour is printed as eight hexadecimal digits.
static void Print(Activity activity) =>
    Console.WriteLine($"  {activity.Group?.DisplayName} (colour {activity.Group?.Color:X8}) {activity.StartTime:yyyy-MM-dd HH:mm} - {activity.EndTime:yyyy-MM-dd HH:mm} {activity.DisplayName}{(activity.IsActive ? "" : " (inactive)")}");

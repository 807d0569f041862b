/*
 * Keeps the tag source instance for the "ManicTime.TagSource.ServerTags" source in line with the
 * configured server. UpdateTagSourceInstance reads the current server setting. If a server is set,
 * it creates the instance, or rebuilds it when the URL or refresh interval differs; if no server
 * is set, it removes the instance. It runs once when the plugin sees the tag source service
 * initialized, and again on every settings change after SubscribeToServerUpdateEvents. A lock
 * serializes these runs.
 */
using System.Reactive.Linq;
using Oblatix.ManicTime.Common.Plugins.Timelines.Tags;
using Oblatix.ManicTime.Common.TagSources;
using Oblatix.ManicTime.Shared.AppSettings;
using ManicTime.Client.Synchronization;

namespace Oblatix.ManicTime.Common.Servers.ServerTags;

public class ServerTagSourceInstanceUpdater
{
    private readonly IEventHub _eventHub;
    private readonly TagSourceService _tagSourceService;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly object _syncRoot = new();

    public ServerTagSourceInstanceUpdater(IEventHub eventHub, TagSourceService tagSourceService,
        GlobalAppSettings globalAppSettings)
    {
        _eventHub = eventHub;
        _tagSourceService = tagSourceService;
        _globalAppSettings = globalAppSettings;
    }

    public void SubscribeToServerUpdateEvents()
    {
        _globalAppSettings.Subscribe(OnSettingsChange);
    }

    private void OnSettingsChange(IGlobalAppSettingsSnapshot snapshot)
    {
        UpdateTagSourceInstance();
    }

    public void UpdateTagSourceInstance()
    {
        lock (_syncRoot)
        {
            // SingleOrDefault throws if more than one instance of the server tag source exists.
            var serverTagSourceInstance = _tagSourceService.GetTagSourceInstances().SingleOrDefault(i =>
                i.TagSource != null && i.TagSource.ServiceInfo.Id == "ManicTime.TagSource.ServerTags");

            var server = _globalAppSettings.GetSnapshot().GetServer();
            if (server != null)
            {
                CreateOrUpdateTagSourceInstances(serverTagSourceInstance, server);
            }
            else
            {
                DeleteTagSourceInstances(serverTagSourceInstance);
            }
        }
    }

    private void CreateOrUpdateTagSourceInstances(TagSourceInstance? serverTagSourceInstance, SettingsServer server)
    {
        // Single throws when the server tag source is not registered, or is registered more than
        // once.
        var tagSource = _tagSourceService.GetTagSources()
            .Single(ts => ts.ServiceInfo.Id == "ManicTime.TagSource.ServerTags");
        var existingServerTagSourceSettings = (ServerTagSourceSettings?)serverTagSourceInstance?.Settings;
        var serverUrl = server.Url;
        // The instance name holds the server URL, so comparing it with the current URL detects a
        // server switch. When the URL and interval both match, nothing is saved.
        if (serverTagSourceInstance == null
            || serverTagSourceInstance.Name != serverUrl
            || existingServerTagSourceSettings.TagRefreshInterval != server.TagRefreshInterval)
        {
            // This is also true on first creation, when the old name is null, so the event then
            // carries a null previous URL.
            if (serverTagSourceInstance?.Name != serverUrl)
            {
                _eventHub.Publish(new ServerTagSourceServerBeforeChangeEvent(serverUrl, serverTagSourceInstance?.Name));
            }

            // Rebuilding keeps the old Id, update history, UpdatedUtcTime and Timestamp; a new
            // instance gets Id 0 and the current UTC time.
            serverTagSourceInstance = new TagSourceInstance(serverTagSourceInstance?.Id ?? 0, tagSource, serverUrl,
                null, true, new ServerTagSourceSettings
                {
                    ServerId = server.Id,
                    TagRefreshInterval = server.TagRefreshInterval,
                }, serverTagSourceInstance?.LastSuccessUpdateTime, serverTagSourceInstance?.LastUpdateTime,
                serverTagSourceInstance?.LastUpdateError, serverTagSourceInstance?.UpdatedUtcTime ?? DateTime.UtcNow,
                serverTagSourceInstance?.Timestamp);

            _tagSourceService.SaveTagSourceInstance(serverTagSourceInstance);
        }
    }

    private void DeleteTagSourceInstances(TagSourceInstance? serverTagSourceInstance)
    {
        if (serverTagSourceInstance != null)
        {
            _tagSourceService.RemoveTagSourceInstance(serverTagSourceInstance.Id);
        }
    }
}

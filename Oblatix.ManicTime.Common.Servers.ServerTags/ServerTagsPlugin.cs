/*
 * Waits for the tag source service to initialize, then syncs the server tag source instance with
 * the current settings once before subscribing to settings changes. The instance therefore matches
 * the settings even if no change follows.
 */
using Oblatix.ManicTime.Common.Plugins.Timelines.Tags;
using Oblatix.ManicTime.Common.TagSources;
using Oblatix.ManicTime.Shared.Plugins;

namespace Oblatix.ManicTime.Common.Servers.ServerTags;

[Plugin]
public class ServerTagsPlugin
{
    private readonly ServerTagSourceInstanceUpdater _serverTagSourceInstanceUpdater;

    public ServerTagsPlugin(IEventHub eventHub, ServerTagSourceInstanceUpdater serverTagSourceInstanceUpdater)
    {
        _serverTagSourceInstanceUpdater = serverTagSourceInstanceUpdater;
        eventHub.Subscribe<TagSourceServiceInitializedEvent>(_ => OnTagSourceServiceInitialized());
    }

    private void OnTagSourceServiceInitialized()
    {
        _serverTagSourceInstanceUpdater.UpdateTagSourceInstance();
        _serverTagSourceInstanceUpdater.SubscribeToServerUpdateEvents();
    }
}

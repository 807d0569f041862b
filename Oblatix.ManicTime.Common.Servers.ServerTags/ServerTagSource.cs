/*
 * Supplies tag source instances for server tags: the constructor captures the app settings,
 * message client and event hub, and each ServerTagSourceInstance it creates gets those same
 * services together with its own settings and cache timestamp.
 */
using Oblatix.ManicTime.Common.Messaging;
using Oblatix.ManicTime.Common.Plugins.Timelines.Tags;
using Oblatix.ManicTime.Common.ServerHttp;
using Oblatix.ManicTime.Common.TagSources;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Tags;
using ManicTime.Client.Synchronization;

namespace Oblatix.ManicTime.Common.Servers.ServerTags;

[TagSourceSettings(typeof (ServerTagSourceSettings))]
public class ServerTagSource : BasicTagSource
{
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly MessageClient _messageClient;
    private readonly IEventHub _eventHub;

    public ServerTagSource(ITagSourceCache tagSourceCache, GlobalAppSettings globalAppSettings, IEventHub eventHub,
        MessageClient messageClient)
        : base(tagSourceCache)
    {
        _globalAppSettings = globalAppSettings;
        _messageClient = messageClient;
        _eventHub = eventHub;
    }

    protected override BasicTagSourceInstance CreateServerTagSourceInstance(ITagSourceSettings settings,
        string cacheTimestamp)
    {
        // The cast throws InvalidCastException if the settings are of any type other than
        // ServerTagSourceSettings.
        return new ServerTagSourceInstance((ServerTagSourceSettings)settings, cacheTimestamp, _globalAppSettings
            , _messageClient, _eventHub);
    }
}

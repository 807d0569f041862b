/*
 * Pulls two tag lists from the server and writes their union into the tag source cache under this
 * instance's id: allowed combinations, and available ones with notes and approval flags. Each
 * request sends the ETag kept from the last response that carried a list. Update stores both ETags
 * joined as "allowed;available" in the cache timestamp, and the constructor parses them back from
 * the timestamp it is given. A completed or failed update publishes ServerTagCacheUpdatedEvent,
 * with the error if there is one.
 */
using Oblatix.ManicTime.Common.Messaging;
using Oblatix.ManicTime.Common.Plugins.Timelines.Tags;
using Oblatix.ManicTime.Common.ServerHttp;
using Oblatix.ManicTime.Common.TagSources;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Tags;
using ManicTime.Client.Synchronization;
using ManicTime.Client.TagCombinations.ServerTagCombinations;

namespace Oblatix.ManicTime.Common.Servers.ServerTags;

public class ServerTagSourceInstance : BasicTagSourceInstance
{
    private ServerTagSourceSettings _settings;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly MessageClient _messageClient;
    private readonly IEventHub _eventHub;

    private string _availableTagSourcesETag;
    private string _allowedTagsETag;

    public ServerTagSourceInstance(ServerTagSourceSettings settings, string cacheTimestamp,
        GlobalAppSettings globalAppSettings, MessageClient messageClient, IEventHub eventHub)
    {
        _settings = settings;
        _globalAppSettings = globalAppSettings;
        _eventHub = eventHub;
        _messageClient = messageClient;
        InitETags(cacheTimestamp);

        // Without a configured interval, the base class interval is left as it is.
        if (_settings.TagRefreshInterval != null)
        {
            UpdateRefreshInterval(TimeSpan.FromSeconds(_settings.TagRefreshInterval.Value));
        }
    }

    /// <summary>
    /// Splits in the same order Update writes: "a1;b2" gives allowed "a1" and available "b2", "a1"
    /// sets only the allowed ETag, and a null or empty timestamp leaves both null.
    /// </summary>
    private void InitETags(string timestamp)
    {
        if (!string.IsNullOrEmpty(timestamp))
        {
            var tokens = timestamp.Split(';');
            _allowedTagsETag = tokens[0];
            if (tokens.Length > 1)
            {
                _availableTagSourcesETag = tokens[1];
            }
        }
    }

    protected override void Update()
    {
        SettingsServer settingsServer = null;

        try
        {
            var settingsSnapshot = _globalAppSettings.GetSnapshot();
            // The server is read before the pause check so the catch block can name its URL if a
            // later step throws.
            settingsServer = settingsSnapshot.GetServer();
            // While sync is paused, the update ends with no request, no cache write and no event.
            if (settingsSnapshot.IsServerStateSyncPaused())
            {
                return;
            }

            // Allowed tags
            var tagSourceResponse = _messageClient.GetAsync(new ServerHttpGetTagSourceRequest
            {
                ETag = _allowedTagsETag,
            }).Result;

            TagSourceItem[] allowedTags = null;
            // When the response has no combination list, allowedTags stays null and the previous
            // ETag is sent again next time.
            if (tagSourceResponse.ServerTagCombinationList?.TagCombinations != null)
            {
                allowedTags = tagSourceResponse.ServerTagCombinationList.TagCombinations.Select(tc => new TagSourceItem
                {
                    Tags = TagUtil.GetAllSingleTagsInSingleCasingFromTagCombination(tc),
                }).ToArray();
                _allowedTagsETag = tagSourceResponse.ServerTagCombinationList.ETag;
            }

            // Available tags
            var availableTagSourceResponse = _messageClient.GetAsync(new ServerHttpGetAvailableTagSourceRequest(_availableTagSourcesETag)).Result;
            TagSourceItem[] availableTags = null;
            if (availableTagSourceResponse.ServerAvailableTagCombinationList?.TagCombinations != null)
            {
                availableTags = availableTagSourceResponse.ServerAvailableTagCombinationList.TagCombinations
                    .Select(tc => new TagSourceItem
                    {
                        Tags = TagUtil.GetAllSingleTagsInSingleCasingFromTagCombination(tc.Tags),
                        Notes = tc.Notes,
                        IsApproved = tc.IsApproved,
                    }).ToArray();
                _availableTagSourcesETag = availableTagSourceResponse.ServerAvailableTagCombinationList?.ETag;
            }

            // Allowed + Available tags
            List<TagSourceItem> mergedItems = null;
            // The merged list exists only if at least one response carried combinations, with
            // allowed items first and available ones after them.
            if (allowedTags != null)
            {
                mergedItems ??= [];
                mergedItems.AddRange(allowedTags);
            }

            if (availableTags != null)
            {
                mergedItems ??= [];
                mergedItems.AddRange(availableTags);
            }

            if (mergedItems != null)
            {
                // The timestamp pairs both current ETags, so a part that returned nothing keeps
                // its old ETag. A null ETag becomes an empty segment, so "a1" with no available
                // ETag is stored as "a1;".
                TagSourceCache.Update(InstanceId, mergedItems.ToArray(),
                    _allowedTagsETag + ";" + _availableTagSourcesETag, true);
            }

            // Reports the allowed-tags error first and falls back to the available-tags error, or
            // null when neither response carries one.
            _eventHub.Publish(new ServerTagCacheUpdatedEvent(settingsServer, tagSourceResponse.Exception ??
                availableTagSourceResponse?.Exception));
        }
        catch (Exception ex)
        {
            // If the failure came before a server was read, the log names the ServerId from the
            // settings instead of a URL.
            ApplicationLog.WriteError("Error updating server tag cache for server {0}.", settingsServer == null ? _settings.ServerId : settingsServer.Url);
            if (settingsServer != null)
            {
                _eventHub.Publish(new ServerTagCacheUpdatedEvent(settingsServer, ExceptionInfo.Create(ex)));
            }
            // Rethrows so the caller still sees the failure after it has been logged and
            // published.
            throw;
        }
    }

    public override void UpdateSettings(ITagSourceSettings settings)
    {
        _settings = (ServerTagSourceSettings)settings;
        // Unlike the constructor, a missing interval resets to DefaultUpdateInterval, so clearing
        // the setting undoes an earlier custom interval.
        var refreshInterval = _settings.TagRefreshInterval == null ? DefaultUpdateInterval :
            TimeSpan.FromSeconds(_settings.TagRefreshInterval.Value);
        UpdateRefreshInterval(refreshInterval);
    }
}

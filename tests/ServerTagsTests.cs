/*
 * Tests the server tag source inside a loaded host, driven by the Server settings and, for
 * updates, by a local HTTP server with an allowed and an available tag list. The Tags helper first
 * starts the host, then lets a test prefill the cache, then records every hub event, and only then
 * initializes the source. That order means a prefilled cache is in place and no early event is
 * missed. Each update is run by hand through the live instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Common.Plugins.Timelines.Tags;
using Oblatix.ManicTime.Common.Servers.ServerTags;
using Oblatix.ManicTime.Common.TagSources;
using Xunit;

namespace Tests;

public class ServerTagsTests
{
    /// <summary>
    /// The allowed entry is one comma-separated string containing a case-only duplicate, 'Client
    /// a', which the update drops.
    /// </summary>
    private const string Data = """
        { "tags": { "allowed": ["Client A, project 1, Client a"],
                    "available": [{ "Tags": "Internal, Training", "Notes": "n", "IsApproved": true }] } }
        """;

    private sealed class Tags : IDisposable
    {
        public readonly TestHost Test;
        public readonly List<object> Events = new();

        public Tags(string url, Action<ITagSourceCache> prepareCache = null)
        {
            Test = new TestHost(new Dictionary<string, string> { ["Server:Url"] = url }, typeof(ServerTagSource)).Start();
            prepareCache?.Invoke(Cache);
            Hub.Subscribe<object>(Events.Add);
            Test.Host.InitializeTagSources(new Dictionary<Type, string> { [typeof(ServerTagSource)] = "ManicTime.TagSource.ServerTags" });
        }

        public IEventHub Hub => Test.Host.Provider.GetRequiredService<IEventHub>();
        public TagSourceService Service => Test.Host.Provider.GetRequiredService<TagSourceService>();
        public ITagSourceCache Cache => Test.Host.Provider.GetRequiredService<ITagSourceCache>();
        /// <summary>
        /// SingleOrDefault returns null once no server URL is set.
        /// </summary>
        public TagSourceInstance Instance => Service.GetTagSourceInstances().SingleOrDefault();

        public void Update() => Service.GetLiveInstance(Instance.Id).RunUpdate();

        public void Dispose() => Test.Dispose();
    }

    [Fact]
    public void The_instance_follows_the_server_setting()
    {
        // Nothing needs to listen on port 9, because this test never runs an update.
        using var tags = new Tags("http://127.0.0.1:9/a");
        var created = tags.Instance;
        Assert.Equal("http://127.0.0.1:9/a", created.Name);
        Assert.Equal((null, "http://127.0.0.1:9/a"), tags.Events.OfType<ServerTagSourceServerBeforeChangeEvent>().Select(e => (e.OldServerUrl, e.NewServerUrl)).Single());

        // Non-URL server settings reach the live instance in place. Only a URL change raises a
        // before-change event, and that change renames the instance while keeping its Id.
        tags.Test.Settings.Set("Server:TagRefreshInterval", "60");
        Assert.Equal(created.Id, tags.Instance.Id);
        Assert.Equal(TimeSpan.FromSeconds(60), tags.Service.GetLiveInstance(created.Id).RefreshInterval);
        Assert.Single(tags.Events.OfType<ServerTagSourceServerBeforeChangeEvent>());

        tags.Test.Settings.Set("Server:Url", "http://127.0.0.1:9/b");
        Assert.Equal((created.Id, "http://127.0.0.1:9/b"), (tags.Instance.Id, tags.Instance.Name));
        Assert.Equal(2, tags.Events.OfType<ServerTagSourceServerBeforeChangeEvent>().Count());

        // SaveCount shows that a setting outside the Server keys does not rewrite the instance
        // list.
        var saves = tags.Service.SaveCount;
        tags.Test.Settings.Set("Unrelated", "1");
        Assert.Equal(saves, tags.Service.SaveCount);

        tags.Test.Settings.Set("Server:Url", null);
        Assert.Null(tags.Instance);
    }

    [Fact]
    public void Updates_pull_both_lists_with_etags_and_report_errors()
    {
        using var server = new StandInServer(Data);
        using var tags = new Tags(server.Url);
        tags.Update();

        var items = tags.Cache.GetItems(tags.Instance.Id);
        Assert.Equal(new[] { "Client A", "project 1" }, items[0].Tags);
        Assert.Equal(new[] { "Internal", "Training" }, items[1].Tags);
        Assert.Equal(("n", true), (items[1].Notes, items[1].IsApproved));
        var timestamp = tags.Cache.GetTimestamp(tags.Instance.Id);
        // The timestamp holds both ETags as quoted strings joined by ';', with the allowed list's
        // ETag first.
        Assert.Matches("^\"[0-9A-F]+\";\"[0-9A-F]+\"$", timestamp);
        Assert.Null(tags.Events.OfType<ServerTagCacheUpdatedEvent>().Single().Error);

        // Nothing new on the server: the stored ETags are sent and the cache is left as it is.
        var marker = new[] { new TagSourceItem { Tags = new[] { "marker" } } };
        tags.Cache.Update(tags.Instance.Id, marker, timestamp, true);
        tags.Update();
        Assert.Same(marker[0], tags.Cache.GetItems(tags.Instance.Id).Single());

        // While state sync is paused, an update publishes no event at all, so the count stays at
        // the two seen so far.
        tags.Test.Settings.Set("Server:StateSyncPaused", "true");
        tags.Update();
        Assert.Equal(2, tags.Events.OfType<ServerTagCacheUpdatedEvent>().Count());

        tags.Test.Settings.Set("Server:StateSyncPaused", null);
        // With the server gone, the update reports an error in its event and leaves the cached
        // items as they were.
        server.Dispose();
        tags.Update();
        Assert.NotNull(tags.Events.OfType<ServerTagCacheUpdatedEvent>().Last().Error);
        Assert.Same(marker[0], tags.Cache.GetItems(tags.Instance.Id).Single());
    }

    [Fact]
    public void The_etags_come_back_from_the_cache_timestamp()
    {
        using var server = new StandInServer(Data);
        string allowedETag;
        using (var first = new Tags(server.Url))
        {
            first.Update();
            allowedETag = first.Cache.GetTimestamp(first.Instance.Id).Split(';')[0];
        }

        // Only the allowed ETag is stored: the allowed list is not sent again, the available one is.
        using var tags = new Tags(server.Url, cache => cache.Update(1, Array.Empty<TagSourceItem>(), allowedETag, true));
        tags.Update();

        // The single item comes from the available list, because the allowed list was not sent and
        // the prefilled set held none of its items.
        Assert.Equal("Internal", tags.Cache.GetItems(1).Single().Tags[0]);
        Assert.StartsWith(allowedETag + ";\"", tags.Cache.GetTimestamp(1));
    }
}

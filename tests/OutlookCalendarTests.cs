/*
 * With no COM available, the Outlook calendar part still registers its timeline type, factories
 * and loaders, but loading a day fails as an error result and fetching throws. The other tests
 * check the category-to-group lookup and the colour table directly.
 */
using System;
using ClientPlugins.Timelines.OutlookCalendar;
using HostStandIn;
using Oblatix.ManicTime.Plugins.Groups;
using Xunit;

namespace Tests;

public class OutlookCalendarTests
{
    [Fact]
    public void Plugin_registers_its_timeline_source_and_the_import_fails_cleanly_without_com()
    {
        using var host = new TestHost(typeof(OutlookCalendarPlugin)).Start();
        var registry = host.Host.Timelines();
        const string name = OutlookCalendarPlugin.SourceTypeName;
        Assert.True(registry.TimelineTypes[name].AllowMultipleInstances);
        Assert.NotNull(registry.EntityFactories[name]);
        Assert.IsType<OutlookCalendarActivityFetcher>(registry.ActivityFetchers[name]);
        Assert.IsType<OutlookCalendarDayViewLoader>(registry.DayViewLoaders[name]);
        Assert.True(registry.AddTimelineViewModelFactories.ContainsKey(name));

        var timeline = Assert.IsType<OutlookCalendarTimeline>(host.Host.CreateTimeline(name,
            """{ "ManicTime/OutlookCalendar.OutlookCalendars": [{ "Name": "Calendar", "Color": 255 }] }"""));
        Assert.Equal("Calendar", timeline.OutlookCalendars[0].Name);
        // The day view reports the failure through its error value instead of throwing, while
        // FetchActivities lets the exception out.
        var (result, error) = host.Host.LoadDayView(timeline, new DateTime(2026, 12, 14), new DateTime(2026, 12, 15));
        Assert.Null(result);
        Assert.NotNull(error);
        Assert.ThrowsAny<Exception>(() => host.Host.FetchActivities(timeline, 0, 0));
    }

    [Fact]
    public void Groups_are_found_by_the_first_category_else_the_default()
    {
        var groups = new OutlookGroups();
        Assert.Throws<Exception>(() => groups.GetGroup("Work"));
        var work = new Group { DisplayName = "Work" };
        groups.Add(work);
        groups.SetDefaultGroup(new Group { DisplayName = "Calendar A" });
        var calendarB = new Group { DisplayName = "Calendar B" };
        // Count is 2 after two defaults, so a second SetDefaultGroup replaces the first default
        // rather than adding another group.
        groups.SetDefaultGroup(calendarB);

        Assert.Equal(2, groups.Count);
        // Only the first ';'-separated category is tried, after trimming. ' Work ; Travel' finds
        // Work, while 'Travel; Work' finds nothing and falls back to the default, as the empty
        // string does.
        Assert.Same(calendarB, groups.GetGroup(""));
        Assert.Same(work, groups.GetGroup(" Work ; Travel"));
        Assert.Same(calendarB, groups.GetGroup("Travel; Work"));
    }

    [Fact]
    public void Outlook_colours_map_from_0_to_25_only()
    {
        // Valid codes run from 0 to 25. Some codes, such as 1 and 9, share one colour, and any
        // code outside that range throws.
        Assert.Equal(unchecked((int)0xFFFFC9C9), OutlookGroups.MapOutlookColorToColor(0));
        Assert.Equal(OutlookGroups.MapOutlookColorToColor(1), OutlookGroups.MapOutlookColorToColor(9));
        Assert.Equal(unchecked((int)0xFFFFFFFF), OutlookGroups.MapOutlookColorToColor(25));
        Assert.Throws<ArgumentOutOfRangeException>(() => OutlookGroups.MapOutlookColorToColor(26));
        Assert.Throws<ArgumentOutOfRangeException>(() => OutlookGroups.MapOutlookColorToColor(-1));
    }
}

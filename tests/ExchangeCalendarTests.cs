/*
 * Tests an Exchange calendar timeline plugin against a local HTTP server that answers Graph
 * requests. The constructor starts the server with a zone, a token and three events, and points
 * the host's Graph address setting at it. Each test creates a timeline from serialized token data
 * and fetches one day through either the activity fetcher or the day-view loader. Describe and
 * Expected reduce activities to sorted strings, so both paths are compared the same way, and the
 * last test calls the time conversion directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using ClientPlugins.Timelines.ExchangeCalendar;
using HostStandIn;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;
using Oblatix.ManicTime.Plugins.Activities;
using Oblatix.ManicTime.Shared.DayStartShifting;
using Xunit;

namespace Tests;

public sealed class ExchangeCalendarTests : IDisposable
{
    /// <summary>
    /// In December this zone is UTC+1, so 10:00 in the zone is 09:00 UTC.
    /// </summary>
    private const string Zone = "W. Europe Standard Time";
    private static readonly DateTime Day = new(2026, 12, 14);
    private readonly StandInServer _server;
    private readonly TestHost _host;

    /// <summary>A time given in UTC, as this machine's local time.</summary>
    private static DateTime Local(int day, int hour, int minute = 0) => new DateTimeOffset(2026, 12, day, hour, minute, 0, TimeSpan.Zero).LocalDateTime;

    /// <summary>
    /// The object is shaped like a Graph event: start and end each carry a wall-clock time plus the
    /// calendar's zone name.
    /// </summary>
    private static object Event(string id, string subject, string start, string end, bool allDay = false, string location = null, string[] categories = null) => new
    {
        id, subject, isAllDay = allDay,
        start = new { dateTime = start, timeZone = Zone }, end = new { dateTime = end, timeZone = Zone },
        location = new { displayName = location }, categories = categories ?? Array.Empty<string>(),
    };

    public ExchangeCalendarTests()
    {
        // With pageSize 1, the server hands out events one page at a time, so both events of the
        // day arrive only if the plugin follows the later pages.
        _server = new StandInServer(JsonSerializer.Serialize(new
        {
            graph = new
            {
                token = "graph-token", timeZone = Zone, pageSize = 1,
                events = new[]
                {
                    Event("a", "Planning", "2026-12-14T10:00:00", "2026-12-14T10:30:00", location: "Room 1", categories: new[] { "Blue", "Red" }),
                    Event("b", "Holiday", "2026-12-14T00:00:00", "2026-12-15T00:00:00", allDay: true),
                    Event("c", "Next day", "2026-12-15T11:00:00", "2026-12-15T12:00:00"),
                },
            },
        }));
        // The plugin's Graph requests go to the local server instead of the public endpoint.
        _host = new TestHost(new Dictionary<string, string> { [DataAccessApi.GraphAddressSetting] = _server.Url + "/v1.0/" }, typeof(ExchangeCalendarPlugin)).Start();
    }

    /// <summary>
    /// The token data is serialized JSON as the timeline stores it, and by default it stays valid
    /// for a year.
    /// </summary>
    private ExchangeCalendarTimeline Timeline(string token = "graph-token", TimeSpan? validFor = null) =>
        (ExchangeCalendarTimeline)_host.Host.CreateTimeline(ExchangeCalendarLoaderPluginConstants.SourceTypeName, JsonSerializer.Serialize(new
        {
            AccessToken = token,
            ValidUntilUtc = DateTimeOffset.UtcNow.Add(validFor ?? TimeSpan.FromDays(365)).ToString("o"),
            SerializedTokenCache = Array.Empty<int>(),
            SerializedTokenCacheFormat = "MsalV3",
        }));

    /// <summary>
    /// Sorting makes the comparison independent of the order in which activities come back.
    /// </summary>
    private static string[] Describe(IEnumerable<Activity> activities) =>
        activities.Select(a => $"{a.Group.DisplayName}|{a.StartTime:dd HH:mm}-{a.EndTime:dd HH:mm}|{a.DisplayName}|{a.IsActive}").OrderBy(s => s).ToArray();

    /// <summary>
    /// Holiday is all-day, spans the local day from midnight and is inactive. Planning, 10:00–10:30
    /// in the zone, becomes 09:00–09:30 UTC shown in local time, with the location in parentheses
    /// and the categories in brackets. "Next day" falls on the 15th, outside the fetched day.
    /// </summary>
    private static string[] Expected => new[]
    {
        $"Exchange Calendar|{Day:dd HH:mm}-{Day.AddDays(1):dd HH:mm}|Holiday|False",
        $"Exchange Calendar|{Local(14, 9):dd HH:mm}-{Local(14, 9, 30):dd HH:mm}|Planning (Room 1) [Blue, Red]|True",
    }.OrderBy(s => s).ToArray();

    [Fact]
    public void Plugin_registers_its_timeline_source()
    {
        var registry = _host.Host.Timelines();
        const string name = ExchangeCalendarLoaderPluginConstants.SourceTypeName;
        Assert.IsType<ExchangeCalendarActivityFetcher>(registry.ActivityFetchers[name]);
        Assert.IsType<ExchangeCalendarDayViewLoader>(registry.DayViewLoaders[name]);
        Assert.True(registry.AddTimelineViewModelFactories.ContainsKey(name));
        Assert.True(registry.TimelineTypes[ExchangeCalendarLoaderPluginConstants.TimelineTypeName].AllowMultipleInstances);
        Assert.IsType<SingleGroupActivity>(registry.EntityFactories[ExchangeCalendarLoaderPluginConstants.TimelineTypeName]());
    }

    [Fact]
    public void Activities_of_a_day_come_from_the_calendar_view_in_local_time()
    {
        // The start and end day numbers are equal, so a single day is fetched.
        Assert.Equal(Expected, Describe(_host.Host.FetchActivities(Timeline(), Day.ToDayNumber(), Day.ToDayNumber())));
    }

    [Fact]
    public void Day_view_gives_the_same_and_a_refused_token_fails_that_timeline()
    {
        var (result, error) = _host.Host.LoadDayView(Timeline(), Day, Day.AddDays(1));
        Assert.Null(error);
        Assert.Equal(Expected, Describe(result.Activities));

        (result, error) = _host.Host.LoadDayView(Timeline("wrong-token"), Day, Day.AddDays(1));
        Assert.Null(result);
        Assert.Contains("401", error.GetBaseException().Message);
    }

    [Fact]
    public void A_token_valid_for_two_more_minutes_is_used_without_signing_in_again()
    {
        // With two and a half minutes of validity left, the token is still used as it is, and both
        // activities of the day arrive.
        var activities = _host.Host.FetchActivities(Timeline(validFor: TimeSpan.FromMinutes(2.5)), Day.ToDayNumber(), Day.ToDayNumber());

        Assert.Equal(2, activities.Length);
    }

    [Fact]
    public void Event_times_are_converted_from_the_calendar_zone_and_clipped_to_the_range()
    {
        var zone = TimeZoneInfo.FindSystemTimeZoneById(Zone);
        CalendarItem Item(int startHour, int endHour) => new()
        {
            Start = new DateTimeTimeZone { DateTime = Day.AddHours(startHour), TimeZone = Zone },
            End = new DateTimeTimeZone { DateTime = Day.AddHours(endHour), TimeZone = Zone },
        };
        // 08:00–12:00 UTC is 09:00–13:00 in the zone.
        DateTime from = Local(14, 8), to = Local(14, 12);

        // 10:00–11:00 in the zone is 09:00–10:00 UTC, which lies inside the range and is kept
        // unchanged.
        var inside = CalendarItemService.GetTimes(Item(10, 11), zone, from, to);
        Assert.Equal((Local(14, 9), Local(14, 10)), (inside.StartTime, inside.EndTime));
        // 07:00–13:00 UTC overhangs both ends, so it is clipped to exactly the range.
        var crossing = CalendarItemService.GetTimes(Item(8, 14), zone, from, to);
        Assert.Equal((from, to), (crossing.StartTime, crossing.EndTime));
        // 12:00–13:00 UTC starts at the range end, and 06:00–08:00 UTC ends at its start. Both
        // give null, so touching the range only at an edge counts as outside.
        Assert.Null(CalendarItemService.GetTimes(Item(13, 14), zone, from, to));
        Assert.Null(CalendarItemService.GetTimes(Item(7, 9), zone, from, to));
    }

    public void Dispose()
    {
        // The host is disposed before the server it talks to.
        _host.Dispose();
        _server.Dispose();
    }
}

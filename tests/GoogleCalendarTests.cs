/*
 * Runs the Google Calendar timeline part against a local HTTP server serving three calendars, with
 * the day start shifted to 04:00. The constructor serves the data and points the calendar client
 * at that server. It then writes a current token file for the key before starting the host, so no
 * sign-in is needed. Each test builds a timeline through the host and compares its activities as
 * sorted text lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using ClientPlugins.Timelines.GoogleCalendar;
using Google.Apis.Calendar.v3;
using HostStandIn;
using Oblatix.ManicTime.Plugins.Activities;
using Oblatix.ManicTime.Shared.DayStartShifting;
using Xunit;

namespace Tests;

public sealed class GoogleCalendarTests : IDisposable
{
    private const string Token = "google-test-token";
    private static readonly DateTime Day = new(2026, 12, 14);
    private readonly StandInServer _server;
    private readonly TestHost _host;

    /// <summary>
    /// For example, At(3) is 03:00 on the 14th, written as a round-trip string that carries the
    /// local offset.
    /// </summary>
    private static object At(int hour, int day = 14) => new { dateTime = new DateTimeOffset(new DateTime(2026, 12, day).AddHours(hour)).ToString("o") };

    public GoogleCalendarTests()
    {
        // Each event tests one rule. Event b starts before the 04:00 day start, c ends exactly at
        // it, d has dates only, e runs past the next day start, and the Other calendar is not
        // chosen. Work has no background colour, so its colour comes through colorId 1 in the
        // colours table.
        var data = new
        {
            google = new
            {
                token = Token,
                pageSize = 1,
                colors = new Dictionary<string, object> { ["1"] = new { background = "#a4bdfc" } },
                calendars = new object[]
                {
                    new { id = "work", summary = "Work", colorId = "1", events = new object[]
                    {
                        new { id = "a", summary = "Standup", location = "Room 1", start = At(9), end = At(10) },
                        new { id = "b", summary = "Night shift", start = At(3), end = At(5) },
                        new { id = "c", summary = "Early", start = At(2), end = At(4) },
                        new { id = "d", summary = "Offsite", start = new { date = "2026-12-14" }, end = new { date = "2026-12-15" } },
                        new { id = "e", summary = "Late", start = At(2, 15), end = At(6, 15) },
                    } },
                    new { id = "home", summary = "Home", backgroundColor = "#7ae7bf", events = new object[] { new { id = "f", summary = "Dentist", start = At(15), end = At(16) } } },
                    new { id = "other", summary = "Other", backgroundColor = "#ff0000", events = new object[] { new { id = "g", summary = "Party", start = At(18), end = At(20) } } },
                },
            },
        };
        _server = new StandInServer(JsonSerializer.Serialize(data));
        // The variable is process-wide, and it sends the calendar service's requests to the local
        // server under /calendar/v3/.
        Environment.SetEnvironmentVariable(CalendarService.BaseUriVariable, _server.Url + "/calendar/v3/");
        _host = new TestHost(new Dictionary<string, string> { ["DayStartShift"] = "04:00" }, typeof(GoogleCalendarPlugin));
        WriteToken("key", Token);
        _host.Start();
    }

    /// <summary>A current sign-in for the timeline key, where the part's token store keeps it, so no browser opens.</summary>
    private void WriteToken(string timelineKey, string accessToken)
    {
        // The token is issued now with expires_in of 31536000 seconds (365 days), so it stays
        // current for the whole test. The file name is the response type's full name, a dash and
        // the timeline key.
        var now = DateTime.UtcNow.ToString("o");
        File.WriteAllText(Path.Combine(PluginHost.ContentDirOf(_host.DataDir, typeof(GoogleCalendarPlugin).Assembly), "Google.Apis.Auth.OAuth2.Responses.TokenResponse-" + timelineKey),
            $$"""{"access_token":"{{accessToken}}","token_type":"Bearer","expires_in":31536000,"Issued":"{{now}}","IssuedUtc":"{{now}}"}""");
    }

    /// <summary>
    /// CalendarsToShow leaves out Other, so Party never shows. The key selects which stored token
    /// file the timeline uses.
    /// </summary>
    private GoogleCalendarTimeline Timeline(string key = "key") => (GoogleCalendarTimeline)_host.Host.CreateTimeline(GoogleCalendarPlugin.SourceTypeName,
        $$"""{ "TimelineKey": "{{key}}", "CalendarsToShow": ["work", "home"] }""");

    /// <summary>
    /// Colours print with their alpha, so #a4bdfc comes out as FFA4BDFC. Sorting the lines makes
    /// the result independent of fetch order.
    /// </summary>
    private static string[] Describe(IEnumerable<Activity> activities) => activities
        .Select(a => $"{a.Group.DisplayName} {a.Group.Color:X8} {a.StartTime:dd HH:mm}-{a.EndTime:dd HH:mm} {a.DisplayName}").OrderBy(s => s).ToArray();

    [Fact]
    public void Plugin_registers_its_timeline_source()
    {
        var registry = _host.Host.Timelines();
        Assert.IsType<GoogleCalendarActivityFetcher>(registry.ActivityFetchers[GoogleCalendarPlugin.SourceTypeName]);
        Assert.IsType<GoogleCalendarDayViewLoader>(registry.DayViewLoaders[GoogleCalendarPlugin.SourceTypeName]);
        Assert.True(registry.AddTimelineViewModelFactories.ContainsKey(GoogleCalendarPlugin.SourceTypeName));
        Assert.True(registry.TimelineTypes[GoogleCalendarPlugin.TimelineTypeName].AllowMultipleInstances);
        Assert.IsType<GoogleCalendarTimeline>(registry.TimelineFactories[GoogleCalendarPlugin.TimelineTypeName]());
    }

    [Fact]
    public void Activities_of_a_day_are_the_chosen_calendars_timed_events_clipped_to_the_day()
    {
        // Night shift 03:00-05:00 is cut to 04:00-05:00, and Early ends at 04:00, so it drops out.
        // Offsite has dates only and drops out. Late, 15 02:00-06:00, is cut at the next day
        // start. Standup gets its location in brackets.
        var activities = _host.Host.FetchActivities(Timeline(), Day.ToDayNumber(), Day.ToDayNumber());

        Assert.Equal(new[]
        {
            "Home FF7AE7BF 14 15:00-14 16:00 Dentist",
            "Work FFA4BDFC 14 04:00-14 05:00 Night shift",
            "Work FFA4BDFC 14 09:00-14 10:00 Standup (Room 1)",
            "Work FFA4BDFC 15 02:00-15 04:00 Late",
        }, Describe(activities));
    }

    [Fact]
    public void Day_view_gives_the_range_and_a_refused_token_fails_that_timeline()
    {
        // 14 04:00 to 15 04:00 is exactly the shifted day, so the same four activities come back.
        var (result, error) = _host.Host.LoadDayView(Timeline(), Day.AddHours(4), Day.AddHours(28));
        Assert.Null(error);
        Assert.Equal(4, result.Activities.Length);
        Assert.Contains("Work FFA4BDFC 14 04:00-14 05:00 Night shift", Describe(result.Activities));

        // The server refuses this token, so the load gives no result and an error whose innermost
        // message names Unauthorized.
        WriteToken("refused", "wrong-token");
        (result, error) = _host.Host.LoadDayView(Timeline("refused"), Day.AddHours(4), Day.AddHours(28));
        Assert.Null(result);
        Assert.Contains("Unauthorized", error.GetBaseException().Message);
    }

    public void Dispose()
    {
        _host.Dispose();
        _server.Dispose();
    }
}

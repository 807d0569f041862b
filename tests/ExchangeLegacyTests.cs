/*
 * Tests the legacy Exchange Web Services import of the calendar plugin, for a timeline that
 * carries a user name and password instead of a token. The constructor finds the solution root to
 * locate a certificate and starts an HTTPS server on loopback port 443 with two accounts and one
 * mailbox. It then starts a TestHost with no Graph address. The tests load one day and check which
 * mailbox items become activities and how failures surface.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using ClientPlugins.Timelines.ExchangeCalendar;
using HostStandIn;
using Oblatix.ManicTime.Shared.DayStartShifting;
using Xunit;

namespace Tests;

/// <summary>
/// The legacy import reaches https://webmail.northwind.example as the code names it: .ci/run (and
/// the README) run stubs/Services/setup-ews-host.sh first, which maps that name to this machine and
/// trusts the stand-in's certificate.
/// </summary>
public sealed class ExchangeLegacyTests : IDisposable
{
    private static readonly DateTime Day = new(2026, 12, 14);
    private readonly StandInServer _server;
    private readonly TestHost _host;

    public ExchangeLegacyTests()
    {
        // Walks up from the test output folder to the folder holding Plugins.slnx, under which the
        // certificate files sit.
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "Plugins.slnx")))
            root = Path.GetDirectoryName(root);
        // The extension is left off here, and ".pem" and ".key" are appended for Kestrel's
        // certificate and key options.
        var certificate = Path.Combine(root, "stubs", "Services", "certs", "webmail.northwind.example");
        // Alice's four items are given in UTC, and only Budget and Holiday fall on the 14th. Bob
        // has an account but no mailbox.
        _server = new StandInServer(JsonSerializer.Serialize(new
        {
            ews = new
            {
                accounts = new[] { new { userName = "alice", password = "secret" }, new { userName = "bob", password = "secret" } },
                mailboxes = new
                {
                    alice = new object[]
                    {
                        new { id = "1", subject = "Budget", location = "Board room", categories = new[] { "Finance", "Q4" }, start = "2026-12-14T09:00:00Z", end = "2026-12-14T10:00:00Z", isAllDay = false },
                        new { id = "2", subject = "Holiday", start = "2026-12-14T00:00:00Z", end = "2026-12-15T00:00:00Z", isAllDay = true },
                        new { id = "3", subject = "Later", start = "2026-12-20T09:00:00Z", end = "2026-12-20T10:00:00Z", isAllDay = false },
                        new { id = "4", subject = "Next day", start = "2026-12-15T09:00:00Z", end = "2026-12-15T10:00:00Z", isAllDay = false },
                    },
                },
            },
        }), "https://127.0.0.1:443", $"--Kestrel:Certificates:Default:Path={certificate}.pem", $"--Kestrel:Certificates:Default:KeyPath={certificate}.key");
        // Unlike the Graph tests, no address setting is given here.
        _host = new TestHost(typeof(ExchangeCalendarPlugin)).Start();
    }

    /// <summary>
    /// The timeline settings carry only UserName and UserPassword.
    /// </summary>
    private ExchangeCalendarTimeline Timeline(string user, string password) => (ExchangeCalendarTimeline)_host.Host.CreateTimeline(
        ExchangeCalendarLoaderPluginConstants.SourceTypeName, JsonSerializer.Serialize(new { UserName = user, UserPassword = password }));

    [Fact]
    public void A_timeline_with_user_name_and_password_imports_through_find_item()
    {
        var (result, error) = _host.Host.LoadDayView(Timeline("alice", "secret"), Day, Day.AddDays(1));

        Assert.Null(error);
        // Sorting by start time puts the all-day item first.
        var activities = result.Activities.OrderBy(a => a.StartTime).ToArray();
        Assert.Equal(2, activities.Length);
        // The all-day item keeps the local day's midnights rather than converting its 00:00Z
        // times, and it is inactive. The timed Budget item, in contrast, is converted from 09:00
        // UTC to local time.
        Assert.Equal(("Holiday", Day, Day.AddDays(1), false), (activities[0].DisplayName, activities[0].StartTime, activities[0].EndTime, activities[0].IsActive));
        Assert.Equal("Budget (Board room) [Finance, Q4]", activities[1].DisplayName);
        Assert.Equal(new DateTimeOffset(2026, 12, 14, 9, 0, 0, TimeSpan.Zero).LocalDateTime, activities[1].StartTime);
    }

    [Fact]
    public void A_wrong_password_or_an_error_response_fails_the_import()
    {
        // The server refuses the password, so the day view gives no result and an error containing
        // "unauthorized".
        var (result, error) = _host.Host.LoadDayView(Timeline("alice", "wrong"), Day, Day.AddDays(1));
        Assert.Null(result);
        Assert.Contains("unauthorized", error.Message);

        // Bob's credentials pass, but his mailbox does not exist. FetchActivities throws instead
        // of returning an error, and the message carries ErrorNonExistentMailbox.
        var failure = Assert.ThrowsAny<Exception>(() => _host.Host.FetchActivities(Timeline("bob", "secret"), Day.ToDayNumber(), Day.ToDayNumber()));
        Assert.Contains("ErrorNonExistentMailbox", failure.Message);
    }

    public void Dispose()
    {
        // The host is disposed before the server it calls.
        _host.Dispose();
        _server.Dispose();
    }
}

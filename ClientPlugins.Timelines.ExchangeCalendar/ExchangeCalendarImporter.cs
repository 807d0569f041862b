/*
 * Turns calendar events into timeline activities by reading them from one of two back ends: a
 * legacy service that takes a stored user name and password, or an Office 365 service that uses
 * the timeline's access token. Both paths fetch one extra day on each side of the range, then
 * filter and map the items the same way. All-day items are kept only if they start at the shifted
 * range start. Timed items outside the range are dropped. Every activity gets a display name built
 * from subject, location and categories, and all activities from one call share a single newly
 * created group.
 */
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;
using Exchange365WS;
using Oblatix.ManicTime.Plugins.Activities;
using Oblatix.ManicTime.Plugins.Groups;
using Oblatix.ManicTime.Plugins.Timelines;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.DayStartShifting;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public static class ExchangeCalendarImporter
{
    /// <summary>
    /// Stored credentials take precedence: if both "UserPassword" and "UserName" are present, the
    /// legacy path is used even when an access token exists. Otherwise a non-null token selects the
    /// Office 365 path, and with neither this throws.
    /// </summary>
    public static Activity[] GetEvents(
        ExchangeCalendarTimeline timeline,
        Func<Group> getNewGroup,
        Func<Activity> getNewActivity,
        DateTime from,
        DateTime to,
        Office365CalendarService office365CalenderService,
        Func<string, string> decryptPassword,
        TimeSpan dayStartShift)
    {
        if (timeline.Properties.TryGetValue("UserPassword", out var userPassword)
            && timeline.Properties.TryGetValue("UserName", out var userName))
        {
            // The password is stored encrypted and is decrypted through the caller's callback.
            // Widening the window by a day each side means a one-day range fetches three days of
            // items, which the mapping step then filters back to the range.
            var items = ExchangeCalendarService.GetCalendarItems((string)userName, decryptPassword((string)userPassword), from.AddDays(-1), to.AddDays(1));
            return GetEventsLegacyApi(getNewActivity, getNewGroup, items.ToArray(), from, to, dayStartShift);
        }

        if (timeline.AccessToken != null)
        {
            // Task.Result blocks the calling thread until the service call finishes, and wraps any
            // failure in an AggregateException.
            var items = office365CalenderService.GetCalendarItems(from.AddDays(-1), to.AddDays(1), timeline).Result;
            // The mailbox time zone fetched here is what GetEventsOffice365 uses to interpret item
            // times.
            var timezoneSetting = office365CalenderService.GetTimezoneSetting(timeline).Result;

            return GetEventsOffice365(getNewActivity, getNewGroup, items, from, to, dayStartShift, timezoneSetting);
        }

        throw new Exception("Cannot import exchange calendar features.");
    }

    /// <summary>
    /// Maps Office 365 items to activities, resolving times through the mailbox time zone and
    /// CalendarItemService.GetTimes rather than local time.
    /// </summary>
    private static Activity[] GetEventsOffice365(
        Func<Activity> getNewActivity,
        Func<Group> getNewGroup,
        CalendarItem[] calendarItems,
        DateTime from,
        DateTime to,
        TimeSpan dayStartShift,
        Office365TimeZone calendarTimeZone)
    {
        var activities = new List<Activity>();
        var group = getNewGroup();
        group.SourceId = "Exchange Calendar";
        group.DisplayName = "Exchange Calendar";
        group.DisplayKey = group.DisplayName;
        group.Color = ColorHelper.RgbValuesToColor(91, 155, 213);

        // FindSystemTimeZoneById throws TimeZoneNotFoundException for an id unknown on this
        // machine, so a bad setting fails the whole import before any item is mapped.
        var timeZoneInfo = TimeZoneInfo.FindSystemTimeZoneById(calendarTimeZone.TimeZone);
        foreach (var calendarItem in calendarItems)
        {
            // An all-day item is kept only if its raw start equals the range start after
            // GetShiftedTime applies the day-start shift; all-day items from the extra fetched
            // days fall out here.
            if (calendarItem.IsAllDay && from.GetShiftedTime(dayStartShift) != calendarItem.Start.DateTime)
            {
                continue;
            }

            // The range bounds passed here are shifted by the day-start offset. A null result
            // means the item has no times in the range.
            var calendarItemStartEnd = CalendarItemService.GetTimes(calendarItem, timeZoneInfo, from.GetShiftedTime(dayStartShift), to.GetShiftedTime(dayStartShift));

            // For all-day items a null result is not a reason to skip, because their times come
            // from the range itself.
            if (!calendarItem.IsAllDay && calendarItemStartEnd == null)
            {
                continue;
            }

            var activity = getNewActivity();
            activity.SourceId = calendarItem.Id;

            // For example, subject "Standup", location "Room 2" and categories Team and Daily give
            // "Standup (Room 2) [Team, Daily]". An empty location or an empty category list adds
            // nothing.
            activity.DisplayName = calendarItem.Subject
                                   + (string.IsNullOrEmpty(calendarItem.Location?.DisplayName) ? "" : $" ({calendarItem.Location.DisplayName})")
                                   + (calendarItem.Categories != null && calendarItem.Categories.Count > 0 ? $" [{string.Join(", ", calendarItem.Categories)}]" : "");

            // The bare subject is passed next to the decorated display name when the description
            // helpers build the details and tooltip text.
            var name = calendarItem.Subject;

            // An all-day item covers the whole requested range, not its own dates, and is marked
            // inactive.
            if (calendarItem.IsAllDay)
            {
                activity.StartTime = from;
                activity.EndTime = to;
                activity.IsActive = false;
            }
            else
            {
                activity.StartTime = calendarItemStartEnd.StartTime;
                activity.EndTime = calendarItemStartEnd.EndTime;
            }

            activity.DetailsDescription = ActivityReportActivityDisplayExtensions.GetPluginDetailsDescription(activity.DisplayName, name);
            activity.TooltipDescription = ActivityReportActivityDisplayExtensions.GetPluginTooltipDescription(activity.DisplayName, name);
            // Every activity points at the same group instance.
            activity.Group = group;

            activities.Add(activity);
        }

        return activities.ToArray();
    }

    /// <summary>
    /// Maps legacy service items to activities, using ToLocalTime for all time comparisons and
    /// clamping instead of a time zone setting.
    /// </summary>
    private static Activity[] GetEventsLegacyApi(
        Func<Activity> getNewActivity,
        Func<Group> getNewGroup,
        CalendarItemType[] calendarItems,
        DateTime from,
        DateTime to,
        TimeSpan dayStartShift)
    {
        var activities = new List<Activity>();

        var group = getNewGroup();
        group.SourceId = "Exchange Calendar";
        group.DisplayName = "Exchange Calendar";
        group.DisplayKey = group.DisplayName;
        group.Color = ColorHelper.RgbValuesToColor(91, 155, 213);
        foreach (var calendarItem in calendarItems)
        {
            // Same all-day rule as the Office 365 path, but the item start is first converted to
            // local time before it is compared with the shifted range start.
            if (calendarItem.IsAllDayEvent && from.GetShiftedTime(dayStartShift) != calendarItem.Start.ToLocalTime())
            {
                continue;
            }

            // Timed events of the widened fetch window that lie wholly outside the range are
            // skipped, as the cloud path skips them.
            if (!calendarItem.IsAllDayEvent && (calendarItem.End.ToLocalTime() <= from || calendarItem.Start.ToLocalTime() >= to))
            {
                continue;
            }

            var activity = getNewActivity();
            // The source id is the item's id, the same role calendarItem.Id plays on the Office
            // 365 path.
            activity.SourceId = calendarItem.ItemId.Id;

            activity.DisplayName = calendarItem.Subject
                                   + (string.IsNullOrEmpty(calendarItem.Location) ? "" : $" ({calendarItem.Location})")
                                   + (calendarItem.Categories == null || calendarItem.Categories.Length == 0 ? "" : $" [{string.Join(", ", calendarItem.Categories)}]");

            var name = calendarItem.Subject;

            if (calendarItem.IsAllDayEvent)
            {
                activity.StartTime = from;
                activity.EndTime = to;
                activity.IsActive = false;
            }
            else
            {
                // Clamps timed events to the range: an event from 08:00 to 11:00 with from = 09:00
                // becomes 09:00 to 11:00. Unlike the cloud path, no day-start shift is applied.
                activity.StartTime = from > calendarItem.Start.ToLocalTime() ? from : calendarItem.Start.ToLocalTime();
                activity.EndTime = to < calendarItem.End.ToLocalTime() ? to : calendarItem.End.ToLocalTime();
            }

            activity.DetailsDescription = ActivityReportActivityDisplayExtensions.GetPluginDetailsDescription(activity.DisplayName, name);
            activity.TooltipDescription = ActivityReportActivityDisplayExtensions.GetPluginTooltipDescription(activity.DisplayName, name);
            activity.Group = group;

            activities.Add(activity);
        }

        return activities.ToArray();
    }
}

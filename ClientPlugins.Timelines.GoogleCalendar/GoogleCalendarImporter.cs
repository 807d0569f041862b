/*
 * Turns events fetched from GoogleCalendarService into ManicTime activities, with one group per
 * calendar returned. Each group takes the calendar's id, title and colour. All-day events and
 * events that do not overlap the requested range are dropped. The remaining events become
 * activities clipped to the range's start dates after the configured day-start shift.
 */
using System;
using System.Linq;
using Oblatix.ManicTime.Common;
using Oblatix.ManicTime.Plugins;
using Oblatix.ManicTime.Plugins.Activities;
using Oblatix.ManicTime.Plugins.Groups;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DayStartShifting;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    /// <summary>
    /// Stateless apart from its two injected dependencies, so one instance can serve every
    /// timeline.
    /// </summary>
    public class GoogleCalendarImporter
    {
        private readonly GoogleCalendarService _googleCalendarService;
        private readonly GlobalAppSettings _globalAppSettings;

        public GoogleCalendarImporter(
            GoogleCalendarService googleCalendarService,
            GlobalAppSettings globalAppSettings
            )
        {
            _googleCalendarService = googleCalendarService;
            _globalAppSettings = globalAppSettings;
        }

        /// <summary>
        /// Blocks the calling thread while it waits for the service result, so it is meant to run
        /// off the UI thread, as the day view loader does.
        /// </summary>
        public Activity[] GetEvents(string timelineKey, Func<Group> createGroup, Func<Activity> createActivity, string[] calendarIds, DateTime from, DateTime to)
        {
            return _googleCalendarService.GetCalendarEvents(timelineKey, from, to, calendarIds).Result
                .SelectMany(
                    calendar =>
                    {
                        // A group is created for every calendar returned, even when none of its
                        // events pass the filter below.
                        var group = createGroup();
                        group.SourceId = calendar.Id;
                        // The settings snapshot is read once per calendar and reused for every
                        // event in it.
                        var dayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShift();
                        // Must run before DisplayName is overwritten, because DisplayKey keeps the
                        // name the factory gave the group.
                        group.DisplayKey = group.DisplayName;
                        group.DisplayName = calendar.Title;
                        group.Color = calendar.Color;
                        // The overlap test is strict. With a range of 08:00 to 10:00, an event
                        // from 07:00 to 08:00 is excluded and one from 07:00 to 08:01 is kept.
                        return calendar.CalendarEvents.Where(calendarEvent => !calendarEvent.IsAllDay && calendarEvent.StartTime.DateTime < to && calendarEvent.EndTime.DateTime > from).
                            Select(
                                calendarEvent =>
                                {
                                    var result =
                                        createActivity();
                                    // Prefixing the event id with the group's GroupId keys each
                                    // activity to its calendar group.
                                    result.SourceId = $"{group.GroupId}:{calendarEvent.Id}";
                                    // Appends the location in parentheses only when it is
                                    // non-empty, e.g. "Standup" and "Room 4" give "Standup (Room
                                    // 4)".
                                    result.DisplayName =
                                        calendarEvent.Summary +
                                        (string.IsNullOrEmpty(calendarEvent.Location)
                                            ? ""
                                            : $" ({calendarEvent.Location})"
                                        );

                                    if (calendarEvent.IsAllDay)
                                    {
                                        result.StartTime = from.AsStartDate(dayStartShift);
                                        result.IsActive = true;
                                        result.EndTime = to.AsStartDate(dayStartShift);
                                    }
                                    else
                                    {
                                        // Clips the start to the later of the shifted range start
                                        // and the event start. If the shifted start is 06:00 and
                                        // the event runs from 05:30 to 07:00, the activity starts
                                        // at 06:00.
                                        result.StartTime = from.AsStartDate(dayStartShift) > calendarEvent.StartTime.DateTime
                                            ? from.AsStartDate(dayStartShift)
                                            : calendarEvent.StartTime.DateTime;
                                        // Clips the end the same way, to the earlier of the
                                        // shifted range end and the event end.
                                        result.EndTime = to.AsStartDate(dayStartShift) < calendarEvent.EndTime.DateTime
                                            ? to.AsStartDate(dayStartShift)
                                            : calendarEvent.EndTime.DateTime;
                                    }

                                    result.Group = group;
                                    // The details and tooltip text are both built from the
                                    // composed display name plus the event's description.
                                    result.DetailsDescription = result.DisplayName.GetPluginDetailsDescription(calendarEvent.Description);
                                    result.TooltipDescription = result.DisplayName.GetPluginTooltipDescription(calendarEvent.Description);

                                    return result;
                                }
                            );
                    }
                ).ToArray();
        }
    }
}

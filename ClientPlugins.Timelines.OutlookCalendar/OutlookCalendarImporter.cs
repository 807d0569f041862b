/*
 * Reads appointments from Outlook through late-bound COM calls and turns them into plugin
 * activities, and lists Outlook calendar folders so they can be picked. GetEvents attaches to a
 * running Outlook or starts one, and builds groups from Outlook's categories. It then walks each
 * configured calendar folder, filters items to the requested window and converts each kept
 * occurrence into an Activity, grouped either by category or by subject. GetAllCalendarFolders
 * starts Outlook and has AddFolders recurse through the folder tree, collecting calendar folders
 * with slash-joined path names and their EntryIDs. COM objects are released with
 * Marshal.ReleaseComObject as the code finishes with them, and the application object in a finally
 * block.
 */
using ClientPlugins.Timelines.OutlookCalendar;
using Oblatix.ManicTime.Common;
using Oblatix.ManicTime.Common.Win32.COM;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Oblatix.ManicTime.Plugins;
using Oblatix.ManicTime.Plugins.Activities;
using Oblatix.ManicTime.Plugins.Groups;
using Oblatix.ManicTime.Shared.DayStartShifting;
using Oblatix.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.OutlookCalendar;

public static class OutlookCalendarImporter
{
    /// <summary>
    /// Folders whose DefaultItemType equals this value are treated as calendar folders by
    /// AddFolders.
    /// </summary>
    private const int OlAppointmentItem = 1;

    /// <summary>
    /// Returns one Activity per kept appointment occurrence across all given calendars, with times
    /// clipped to from..to. The getNewGroup and getNewActivity factories supply the objects that
    /// get filled in. With an empty calendar list, Outlook is still reached and an empty array is
    /// returned.
    /// </summary>
    public static Activity[] GetEvents(List<OutlookCalendar> outlookCalendars, bool useCategories, Func<Group> getNewGroup, Func<Activity> getNewActivity, DateTime from, DateTime to, TimeSpan dayStartShift)
    {
        object outlook = null;
        try
        {
            try
            {
                try
                {
                    // First tries to attach to an Outlook instance that is already running.
                    outlook = MarshalEx.GetActiveObject("Outlook.Application");
                }
                catch (System.IO.FileNotFoundException ex)
                {
                    // Only a FileNotFoundException whose message names OLMAPI32.DLL is logged and
                    // retried once; any other one is rethrown. A COMException from that retry
                    // still reaches the outer catch, because it is thrown inside the outer try.
                    if (!ex.Message.Contains("'OLMAPI32.DLL'"))
                        throw;
                    ApplicationLog.WriteError(ex);
                    outlook = MarshalEx.GetActiveObject("Outlook.Application");
                }
            }
            catch (COMException ex)
            {
                // When attaching fails with a COMException, a new Outlook instance is created from
                // the ProgID instead.
                ApplicationLog.WriteError(ex);
                outlook = Activator.CreateInstance(Type.GetTypeFromProgID("Outlook.Application"));
            }
            // Session is used below to open folders by id, and the MAPI namespace is used for
            // categories and the default calendar.
            object session = outlook.GetType().InvokeMember("Session", System.Reflection.BindingFlags.GetProperty, null, outlook, System.Array.Empty<object>());
            var list = new List<Activity>();
            var groups = new OutlookGroups();
            object nameSpace = outlook.GetType().InvokeMember("GetNameSpace", System.Reflection.BindingFlags.InvokeMethod, null, outlook, new object[] { "MAPI" });
            try
            {
                // A COMException while reading categories is swallowed, so events are still
                // imported, just without the category groups.
                var oCats = (System.Collections.IEnumerable)nameSpace.GetType().InvokeMember("Categories", System.Reflection.BindingFlags.GetProperty, null, nameSpace, System.Array.Empty<object>());
                foreach (var oCat in oCats)
                {
                    var group = getNewGroup();
                    group.Color = OutlookGroups.MapOutlookColorToColor((int)oCat.GetType().InvokeMember("Color", System.Reflection.BindingFlags.GetProperty, null, oCat, System.Array.Empty<object>()));
                    group.DisplayName = oCat.GetType().InvokeMember("Name", System.Reflection.BindingFlags.GetProperty, null, oCat, System.Array.Empty<object>()).ToString();
                    group.DisplayKey = group.DisplayName;
                    // SourceId is the category name, the same string used later for lookups with
                    // GetGroup.
                    group.SourceId = group.DisplayName;
                    groups.Add(group);
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(oCat);
                }
                System.Runtime.InteropServices.Marshal.ReleaseComObject(oCats);
            }
            catch (COMException)
            {
            }

            // Outlook filter for items that overlap the window, written with the current culture's
            // short date and time format. For a 09:00–17:00 window, an item from 08:00 to 10:00
            // passes because it starts before 17:00 and ends after 09:00.
            var restrictions = "[Start] <= '" + to.ToString("g") + "' And [End] >= '" + from.ToString("g") + "'";

            foreach (var outlookCalendar in outlookCalendars)
            {
                // A null id selects the profile's default calendar; otherwise the stored EntryID
                // is resolved through the session.
                var inboxCalendarFolder = outlookCalendar.OutlookCalendarId != null
                    ? session.GetType().InvokeMember("GetFolderFromID", System.Reflection.BindingFlags.InvokeMethod, null, session, new object[] { outlookCalendar.OutlookCalendarId })
                    : nameSpace.GetType().InvokeMember("GetDefaultFolder", System.Reflection.BindingFlags.InvokeMethod, null, nameSpace, new object[] { 9 }); // olFolderCalendar
                var inboxCalendarItems = inboxCalendarFolder.GetType().InvokeMember("Items", System.Reflection.BindingFlags.GetProperty, null, inboxCalendarFolder, null);
                var group = getNewGroup();
                group.Color = outlookCalendar.Color;
                group.DisplayName = outlookCalendar.Name;
                group.DisplayKey = group.DisplayName;
                group.SourceId = outlookCalendar.OutlookCalendarId;
                // The group for this calendar is set as the default on the one OutlookGroups
                // instance shared by all calendars. This happens before the calendar's items are
                // read.
                groups.SetDefaultGroup(group);
                // The order matters here. Outlook expands recurring appointments into separate
                // occurrences only when the items are sorted by Start and IncludeRecurrences is
                // set before Restrict is called.
                inboxCalendarItems.GetType().InvokeMember("Sort", System.Reflection.BindingFlags.InvokeMethod, null, inboxCalendarItems, new object[] { "[Start]", false });
                inboxCalendarItems.GetType().InvokeMember("IncludeRecurrences", System.Reflection.BindingFlags.SetProperty, null, inboxCalendarItems, new object[] { true });
                object restrictedItems = inboxCalendarItems.GetType().InvokeMember("Restrict", System.Reflection.BindingFlags.InvokeMethod, null, inboxCalendarItems, new object[] { restrictions });
                // Occurrences are walked with GetFirst/GetNext until null rather than by index,
                // since expanded recurrences do not form a fixed-size list.
                object occurrence = restrictedItems.GetType().InvokeMember("GetFirst", System.Reflection.BindingFlags.InvokeMethod, null, restrictedItems, null);
                // Subject groups are keyed by lowercased subject and rebuilt for each calendar.
                // Subjects that differ only in case share one group, named with the first spelling
                // seen.
                var dynamicGroups = new Dictionary<string, Group>();
                while (occurrence != null)
                {
                    var start = (DateTime)occurrence.GetType().InvokeMember("Start", System.Reflection.BindingFlags.GetProperty, null, occurrence, null);
                    var end = (DateTime)occurrence.GetType().InvokeMember("End", System.Reflection.BindingFlags.GetProperty, null, occurrence, null);
                    var allDayEvent = (bool)occurrence.GetType().InvokeMember("AllDayEvent", System.Reflection.BindingFlags.GetProperty, null, occurrence, null);

                    // A timed item is kept only if it overlaps the window and has positive length,
                    // so a 10:00–10:00 item is skipped. An all-day item is never "in range" here;
                    // it is kept only when its unshifted start is not later than the shifted day
                    // start of from.
                    var isInRange = !allDayEvent && start <= to && end >= from && start < end;
                    if (!isInRange && (!allDayEvent || DateTimeHelper.FromUnshiftedDateTime(start) > from.AsStartDate(dayStartShift)))
                    {
                        // Skipped items are released before advancing, just like kept ones at the
                        // end of the loop.
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(occurrence);
                        occurrence = restrictedItems.GetType().InvokeMember("GetNext", System.Reflection.BindingFlags.InvokeMethod, null, restrictedItems, null);
                        continue;
                    }

                    string subject = occurrence.GetType().InvokeMember("Subject", System.Reflection.BindingFlags.GetProperty, null, occurrence, null).ToString();
                    string senderName = occurrence.GetType().InvokeMember("SenderName", System.Reflection.BindingFlags.GetProperty, null, occurrence, null).ToString();
                    string location = occurrence.GetType().InvokeMember("Location", System.Reflection.BindingFlags.GetProperty, null, occurrence, null).ToString();
                    string entryId = occurrence.GetType().InvokeMember("EntryID", System.Reflection.BindingFlags.GetProperty, null, occurrence, null).ToString();
                    string body = occurrence.GetType().InvokeMember("Body", System.Reflection.BindingFlags.GetProperty, null, occurrence, null).ToString();

                    var instance = getNewActivity();
                    instance.SourceId = entryId;
                    // A location is appended in parentheses, so subject "Standup" with location
                    // "Room 2" becomes "Standup (Room 2)".
                    instance.DisplayName = subject + (string.IsNullOrEmpty(location) ? "" : " (" + location + ")");
                    string category = occurrence.GetType().InvokeMember("Categories", System.Reflection.BindingFlags.GetProperty, null, occurrence, null).ToString();

                    if (useCategories)
                    {
                        // The Categories text is passed to GetGroup as read, without splitting.
                        instance.Group = groups.GetGroup(category);
                    }
                    else
                    {
                        var groupName = subject;
                        if (!dynamicGroups.ContainsKey(groupName.ToLower()))
                        {
                            var subjectGroup = getNewGroup();
                            subjectGroup.DisplayName = groupName;
                            subjectGroup.DisplayKey = subjectGroup.DisplayName;
                            subjectGroup.Color = RandomColorGenerator.GetRandomColor(groupName);
                            subjectGroup.SourceId = groupName;
                            dynamicGroups.Add(groupName.ToLower(), subjectGroup);
                        }

                        instance.Group = dynamicGroups[groupName.ToLower()];
                    }

                    // Both empty gives "". A sender alone gives "Sender name: X". A body alone
                    // gives the body. Both give the sender line, a newline and then the body.
                    var tooltip = string.IsNullOrEmpty(senderName) && string.IsNullOrEmpty(body)
                        ? ""
                        : !string.IsNullOrEmpty(senderName)
                            ? (!string.IsNullOrEmpty(body) ? "Sender name: " + senderName + Environment.NewLine + body : "Sender name: " + senderName)
                            : body;
                    instance.TooltipDescription = tooltip;
                    // Details and the final tooltip are both built from the display name plus the
                    // raw tooltip text. The tooltip set on the line above is replaced on the next
                    // line.
                    instance.DetailsDescription = instance.DisplayName.GetPluginDetailsDescription(tooltip);
                    instance.TooltipDescription = instance.DisplayName.GetPluginTooltipDescription(tooltip);
                    // An all-day event is stretched over the whole requested window and marked
                    // inactive.
                    if (allDayEvent)
                    {
                        instance.StartTime = from;
                        instance.EndTime = to;
                        instance.IsActive = false;
                    }
                    else
                    {
                        // Timed items are clipped to the window. In a 09:00–17:00 window, an item
                        // from 08:00 to 10:00 becomes 09:00–10:00.
                        instance.StartTime = (from > start) ? from : start;
                        instance.EndTime = (to < end) ? to : end;
                    }
                    list.Add(instance);
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(occurrence);
                    occurrence = restrictedItems.GetType().InvokeMember("GetNext", System.Reflection.BindingFlags.InvokeMethod, null, restrictedItems, null);
                }
                // The per-calendar COM objects are released before the next calendar is opened.
                System.Runtime.InteropServices.Marshal.ReleaseComObject(restrictedItems);
                System.Runtime.InteropServices.Marshal.ReleaseComObject(inboxCalendarItems);
                System.Runtime.InteropServices.Marshal.ReleaseComObject(inboxCalendarFolder);
            }
            System.Runtime.InteropServices.Marshal.ReleaseComObject(nameSpace);
            System.Runtime.InteropServices.Marshal.ReleaseComObject(session);

            return list.ToArray();
        }
        finally
        {
            // The application object is released whether the import succeeds or throws.
            if (outlook != null)
                System.Runtime.InteropServices.Marshal.ReleaseComObject(outlook);
        }
    }

    /// <summary>
    /// Always creates an Outlook instance rather than attaching to one. It returns calendar folders
    /// named by their path, with folder EntryIDs as ids, which is the kind of id GetFolderFromID
    /// accepts in GetEvents.
    /// </summary>
    public static List<OutlookCalendarFolder> GetAllCalendarFolders()
    {
        object oOutlook = null;
        try
        {
            oOutlook = Activator.CreateInstance(Type.GetTypeFromProgID("Outlook.Application"));
            var nameSpace = oOutlook.GetType().InvokeMember("Session", System.Reflection.BindingFlags.GetProperty, null, oOutlook, System.Array.Empty<object>());
            var folders = nameSpace.GetType().InvokeMember("Folders", System.Reflection.BindingFlags.GetProperty, null, nameSpace, System.Array.Empty<object>());
            var calendars = new List<OutlookCalendarFolder>();
            // The recursion starts at level 0 with an empty path, over the session's top-level
            // folders.
            AddFolders(calendars, "", folders, 0);
            System.Runtime.InteropServices.Marshal.ReleaseComObject(nameSpace);
            System.Runtime.InteropServices.Marshal.ReleaseComObject(folders);
            return calendars;
        }
        finally
        {
            if (oOutlook != null)
                System.Runtime.InteropServices.Marshal.ReleaseComObject(oOutlook);
        }
    }

    /// <summary>
    /// Adds every calendar folder found under folders to calendars and recurses into subfolders. A
    /// failure on one folder is logged, and the finally block still releases it and moves on to the
    /// next sibling.
    /// </summary>
    private static void AddFolders(List<OutlookCalendarFolder> calendars, 
        string hierarchy, object folders, int level)
    {
        object folder = folders.GetType().InvokeMember("GetFirst", System.Reflection.BindingFlags.InvokeMethod,
                null, folders, null);

        while (folder != null)
        {
            try
            {
                object folderType = folder.GetType().InvokeMember("DefaultItemType", System.Reflection.BindingFlags.GetProperty,
                    null, folder, System.Array.Empty<object>());

                object folderName = folder.GetType().InvokeMember("Name", System.Reflection.BindingFlags.GetProperty,
                    null, folder, System.Array.Empty<object>());

                if ((int)folderType == OlAppointmentItem)
                {
                    object folderId = folder.GetType().InvokeMember("EntryID", System.Reflection.BindingFlags.GetProperty,
                        null, folder, System.Array.Empty<object>());

                    // Top-level names stand alone, while nested ones are joined with "/". For
                    // example, a "Calendar" folder under store "Mailbox" becomes
                    // "Mailbox/Calendar".
                    calendars.Add(new OutlookCalendarFolder { 
                        Name = (string.IsNullOrEmpty(hierarchy) ? folderName.ToString() : (hierarchy + "/" + (folderName != null ? folderName.ToString() : null))), 
                        Id = folderId.ToString() });
                }

                object innerFolders = folder.GetType().InvokeMember("Folders", System.Reflection.BindingFlags.GetProperty,
                    null, folder, System.Array.Empty<object>());
                // Calendar folders are always descended into; other folders only at levels 0 and
                // 1. A non-calendar "Mailbox/Inbox" is searched, but "Mailbox/Inbox/Sub" at level
                // 2 is not.
                if ((int)folderType == OlAppointmentItem || level <= 1)
                {
                    AddFolders(calendars, 
                        string.IsNullOrEmpty(hierarchy) ? folderName.ToString() : (hierarchy + "/" + (folderName != null ? folderName.ToString() : null)), 
                        innerFolders, level + 1);
                }
                // Subfolders are released after the recursion that used them has returned.
                System.Runtime.InteropServices.Marshal.ReleaseComObject(innerFolders);
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
            }
            finally
            {
                System.Runtime.InteropServices.Marshal.ReleaseComObject(folder);
                folder = folders.GetType().InvokeMember("GetNext", System.Reflection.BindingFlags.InvokeMethod, null, folders, null);
            }
        }
    }
}

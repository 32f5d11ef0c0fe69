/*
 * Reads appointments from Outlook over late-bound COM and turns them into timeline activities and
 * groups. GetEvents attaches to a running Outlook or starts one, and builds groups from the
 * Outlook categories. For each requested calendar it restricts the items to the from–to range,
 * rechecks and clips each appointment, and assigns it to a category group, the calendar's default
 * group or a per-subject group. GetAllCalendarFolders starts Outlook and walks its folder tree
 * through FindCalendarsRecursively to list folders with their entry ids. Every Outlook call goes
 * through InvokeMethod, and the application object is released in a finally block.
 */
namespace ClientPlugins.Timelines.OutlookCalendar
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using Finkit.ManicTime.Common;
    using Finkit.ManicTime.Common.Win32.COM;
    using Finkit.ManicTime.Plugins.Activities;
    using Finkit.ManicTime.Plugins.Groups;
    using Finkit.ManicTime.Shared;
    using Finkit.ManicTime.Shared.DayStartShifting;
    using Finkit.ManicTime.Shared.Helpers;
    using Finkit.ManicTime.Shared.Logging;
    using Finkit.ManicTime.Shared.Reporting.ActivityReport;

    public static class OutlookCalendarImporter
    {
        /// <summary>
        /// Returns the appointments that overlap from–to as activities built by getNewActivity,
        /// each given a group from getNewGroup. useCategories selects category-based groups;
        /// otherwise appointments are grouped by subject.
        /// </summary>
        public static Activity[] GetEvents(List<OutlookCalendar> outlookCalendars, bool useCategories,
                                           Func<Group> getNewGroup, Func<Activity> getNewActivity, DateTime from, DateTime to,
                                           TimeSpan dayStartShift)
        {
            // for more info, see Retrieving Items Using a Query
            // http://msdn.microsoft.com/en-us/library/cc513841.aspx
            object? outlook = null;
            // The outer try/finally only releases the application object; exceptions other than
            // the handled ones propagate to the caller.
            try
            {
                try
                {
                    try
                    {
                        // Attaching to a running instance comes first; launching a new one is the
                        // fallback in the outer catch.
                        outlook = MarshalEx.GetActiveObject("Outlook.Application");
                    }
                    catch (System.IO.FileNotFoundException ex)
                    {
                        // Only a FileNotFoundException carrying this message is tolerated. Any
                        // other one is rethrown, and since the outer catch takes only COMException
                        // it leaves the method.
                        if (!ex.Message.Contains("It is an interface and cannot be constructed"))
                        {
                            throw;
                        }

                        ApplicationLog.WriteError(ex);
                        // A single retry; if it throws a COMException, the outer catch launches a
                        // new instance instead.
                        outlook = MarshalEx.GetActiveObject("Outlook.Application");
                    }
                }
                catch (System.Runtime.InteropServices.COMException ex)
                {
                    ApplicationLog.WriteError(ex);
                    // Reached when attaching fails with a COMException; a new Outlook instance is
                    // created from the ProgID.
                    outlook = Activator.CreateInstance(Type.GetTypeFromProgID("Outlook.Application"));
                }

                // The resulting object is used later to resolve calendars that have an explicit
                // entry id.
                var recipient = InvokeMethod(outlook, "session.currentuser.addressentry", BindingFlags.GetProperty);
                var events = new List<Activity>();
                var groups = new OutlookGroups();

                // The MAPI namespace is the root for both the category list and the default folder
                // lookup.
                var folders = InvokeMethod(outlook, "GetNamespace", BindingFlags.InvokeMethod, "MAPI");
                // Categories are optional: a COMException is swallowed and the import continues
                // without category groups. A color code outside 0–25 makes MapOutlookColorToColor
                // throw ArgumentOutOfRangeException, which this catch does not handle.
                try
                {
                    var categories = (System.Collections.IEnumerable)InvokeMethod(folders, "Categories", BindingFlags.GetProperty);
                    foreach (var category in categories)
                    {
                        var group = getNewGroup();
                        group.Color = OutlookGroups.MapOutlookColorToColor((int)InvokeMethod(category, "Color", BindingFlags.GetProperty));
                        group.DisplayName = InvokeMethod(category, "Name", BindingFlags.GetProperty).ToString();
                        group.DisplayKey = group.DisplayName;
                        // Category groups are keyed by name, so GetGroup matches an appointment's
                        // category text against DisplayName.
                        group.SourceId = group.DisplayName;
                        groups.Add(group);
                    }

                    System.Runtime.InteropServices.Marshal.ReleaseComObject(categories);
                }
                catch (System.Runtime.InteropServices.COMException)
                {
                }

                // Selects items that start at or before `to` and end at or after `from`. The dates
                // are formatted with the current culture's "g" pattern, so the filter text depends
                // on that culture.
                string filter = "[Start] <= '" + to.ToString("g") + "' And [End] >= '" + from.ToString("g") + "'";

                foreach (var outlookCalendar in outlookCalendars)
                {
                    // A calendar without an id uses the namespace's default folder; otherwise the
                    // folder is resolved by entry id.
                    var calendarFolder = outlookCalendar.OutlookCalendarId == null
                        ? InvokeMethod(folders, "GetDefaultFolder", BindingFlags.InvokeMethod, 9)
                        : InvokeMethod(recipient, "GetFolderFromID", BindingFlags.InvokeMethod, outlookCalendar.OutlookCalendarId);
                    var calendarItems = InvokeMethod(calendarFolder, "Items", BindingFlags.InvokeMethod);
                    InvokeMethod(calendarItems, StringTable.GetString(37852), BindingFlags.InvokeMethod, StringTable.GetString(37841), false);
                    // This is set on the item collection before Restrict is called, so the
                    // restricted view is built with this setting.
                    InvokeMethod(calendarItems, "IncludeRecurrences", BindingFlags.SetProperty, true);
                    var restrictedItems = InvokeMethod(calendarItems, "Restrict", BindingFlags.InvokeMethod, filter);

                    // Each calendar gets its own default group. SetDefaultGroup swaps it into the
                    // shared list, so uncategorized items map to the calendar currently being
                    // read.
                    var defaultGroup = getNewGroup();
                    defaultGroup.DisplayName = outlookCalendar.Name;
                    defaultGroup.DisplayKey = defaultGroup.DisplayName;
                    defaultGroup.Color = outlookCalendar.Color;
                    defaultGroup.SourceId = outlookCalendar.OutlookCalendarId;
                    groups.SetDefaultGroup(defaultGroup);

                    // Created per calendar, so the same subject in two calendars yields two
                    // separate group objects.
                    var subjectGroups = new Dictionary<string, Group>();
                    // Iteration runs GetFirst then GetNext and ends when Outlook returns null.
                    var appointmentItem = InvokeMethod(restrictedItems, "GetFirst", BindingFlags.InvokeMethod);
                    while (appointmentItem != null)
                    {
                        var start = (DateTime)InvokeMethod(appointmentItem, "Start", BindingFlags.GetProperty);
                        var end = (DateTime)InvokeMethod(appointmentItem, "End", BindingFlags.GetProperty);
                        var allday = (bool)InvokeMethod(appointmentItem, "AllDayEvent", BindingFlags.GetProperty);

                        // Rechecks each item after Restrict. A timed item must overlap the range
                        // and have positive length, so a 10:00–10:00 item is dropped. An all-day
                        // item is kept when its start, converted by FromUnshiftedDateTime, is not
                        // later than from.AsStartDate(dayStartShift).
                        if ((!allday && start <= to && end >= from && start < end)
                            || (allday && DateTimeHelper.FromUnshiftedDateTime(start) <= from.AsStartDate(dayStartShift)))
                        {
                            var subject = InvokeMethod(appointmentItem, "Subject", BindingFlags.GetProperty).ToString();
                            var entryId = InvokeMethod(appointmentItem, "EntryID", BindingFlags.GetProperty).ToString();
                            var location = InvokeMethod(appointmentItem, "Location", BindingFlags.GetProperty).ToString();
                            var body = InvokeMethod(appointmentItem, "Body", BindingFlags.GetProperty).ToString();
                            var busyStatus = InvokeMethod(appointmentItem, "BusyStatus", BindingFlags.GetProperty).ToString();
                            var evt = getNewActivity();
                            // The busy status is appended in parentheses only when its text is
                            // non-empty, e.g. subject "Standup" with status text "Busy" gives
                            // "Standup (Busy)".
                            evt.DisplayName = $"{subject}{(string.IsNullOrEmpty(busyStatus) ? string.Empty : " (" + busyStatus + ")")}";
                            evt.SourceId = entryId;
                            var category = InvokeMethod(appointmentItem, "Categories", BindingFlags.GetProperty).ToString();
                            if (useCategories)
                            {
                                // Uses the first category on the item, or the current calendar's
                                // default group when it has none or no group matches.
                                evt.Group = groups.GetGroup(category);
                            }
                            else
                            {
                                // Keys are lower-cased, so "Standup" and "STANDUP" share one
                                // group, displayed with whichever casing appeared first.
                                if (!subjectGroups.ContainsKey(subject.ToLower()))
                                {
                                    var group = getNewGroup();
                                    group.DisplayName = subject;
                                    group.DisplayKey = group.DisplayName;
                                    group.Color = RandomColorGenerator.GetRandomColor(subject);
                                    group.SourceId = subject;
                                    subjectGroups.Add(subject.ToLower(), group);
                                }

                                evt.Group = subjectGroups[subject.ToLower()];
                            }

                            // Location only gives "Location: Room 1"; body only gives the body;
                            // both give "Location: Room 1", a newline, then the body; neither
                            // gives an empty string.
                            var tooltipDescription = string.IsNullOrEmpty(location) && string.IsNullOrEmpty(body)
                                ? string.Empty
                                : string.IsNullOrEmpty(location)
                                    ? body
                                    : $"Location: {location}" + (string.IsNullOrEmpty(body) ? string.Empty : $"{Environment.NewLine}{body}");

                            evt.TooltipDescription = tooltipDescription;
                            // Details and tooltip are both derived from the composed text above,
                            // since the tooltip is only overwritten after this line.
                            evt.DetailsDescription = evt.DisplayName.GetPluginDetailsDescription(tooltipDescription);
                            evt.TooltipDescription = evt.DisplayName.GetPluginTooltipDescription(tooltipDescription);
                            if (allday)
                            {
                                // All-day items span the whole requested range and are marked
                                // inactive, regardless of their own times.
                                evt.StartTime = from;
                                evt.EndTime = to;
                                evt.IsActive = false;
                            }
                            else
                            {
                                // Timed items are clipped to the range: with from 09:00, to 17:00
                                // and an item from 08:00 to 10:00, the activity runs 09:00–10:00.
                                evt.StartTime = from > start ? from : start;
                                evt.EndTime = to < end ? to : end;
                            }

                            events.Add(evt);
                        }

                        // Each item is released before the next one is fetched, so only one
                        // appointment object is held at a time.
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(appointmentItem);
                        appointmentItem = InvokeMethod(restrictedItems, "GetNext", BindingFlags.InvokeMethod);
                    }

                    System.Runtime.InteropServices.Marshal.ReleaseComObject(calendarItems);
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(calendarFolder);
                }

                System.Runtime.InteropServices.Marshal.ReleaseComObject(folders);
                System.Runtime.InteropServices.Marshal.ReleaseComObject(recipient);
                return events.ToArray();
            }
            finally
            {
                if (outlook != null)
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(outlook);
                }
            }
        }

        /// <summary>
        /// Lists the folders under the default folder that FindCalendarsRecursively accepts, with
        /// display names and entry ids, for choosing calendars to import.
        /// </summary>
        public static List<OutlookCalendarFolder> GetAllCalendarFolders()
        {
            object? outlook = null;

            try
            {
                var outlookType = Type.GetTypeFromProgID("Outlook.Application");
                // Unlike GetEvents, this always creates an instance from the ProgID rather than
                // first attaching to a running one.
                outlook = Activator.CreateInstance(outlookType);
                var folders = InvokeMethod(outlook, "GetNamespace", BindingFlags.InvokeMethod, "MAPI");
                var folder = InvokeMethod(folders, "GetDefaultFolder", BindingFlags.InvokeMethod, 9);

                var calendars = new List<OutlookCalendarFolder>();
                // Starts with an empty parent name and depth 0, so top-level names appear without
                // a prefix.
                FindCalendarsRecursively(calendars, "", folder, 0);

                System.Runtime.InteropServices.Marshal.ReleaseComObject(folders);
                System.Runtime.InteropServices.Marshal.ReleaseComObject(folder);
                return calendars;
            }
            finally
            {
                if (outlook != null)
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(outlook);
                }
            }
        }

        /// <summary>
        /// Walks the children of parentFolder and adds each one whose DefaultItemType is 1. Names
        /// are built as "parent - child", e.g. "Calendar" then "Calendar - Team".
        /// </summary>
        private static void FindCalendarsRecursively(List<OutlookCalendarFolder> calendars, string parentName, object parentFolder, int depth)
        {
            var subFolder = InvokeMethod(parentFolder, "Folders", BindingFlags.InvokeMethod);
            while (subFolder != null)
            {
                try
                {
                    var type = (int)InvokeMethod(subFolder, "DefaultItemType", BindingFlags.GetProperty);
                    var name = InvokeMethod(subFolder, "Name", BindingFlags.GetProperty);

                    // Only folders of item type 1 are collected; folders of other types are still
                    // visited below depth 1.
                    if (type == 1)
                    {
                        var entryID = InvokeMethod(subFolder, "EntryID", BindingFlags.GetProperty);

                        calendars.Add(
                            new OutlookCalendarFolder
                            {
                                Name = string.IsNullOrEmpty(parentName)
                                    ? name.ToString()
                                    : parentName + " - " + name?.ToString(),
                                Id = entryID.ToString()
                            });
                    }

                    var childFolder = InvokeMethod(subFolder, "Folders", BindingFlags.GetProperty);
                    // Below type-1 folders, recursion goes to any depth; other folders are entered
                    // only from the top call (depth 0), so they are searched one level deep.
                    if (type == 1 || depth < 1)
                    {
                        FindCalendarsRecursively(calendars, string.IsNullOrEmpty(parentName)
                            ? name.ToString()
                            : parentName + " - " + name?.ToString(), childFolder, depth + 1);
                    }

                    System.Runtime.InteropServices.Marshal.ReleaseComObject(childFolder);
                }
                catch (Exception ex)
                {
                    // A failing folder is logged and skipped; the walk continues with its
                    // siblings.
                    ApplicationLog.WriteError(ex);
                }
                finally
                {
                    // Release and advance happen in finally, so an exception on one folder does
                    // not stop the loop.
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(subFolder);
                    subFolder = InvokeMethod(parentFolder, "GetNext", BindingFlags.InvokeMethod);
                }
            }
        }

        /// <summary>
        /// Late-bound call through Type.InvokeMember. bindingFlags selects a method call or a
        /// property get or set, and parameters are passed as the member's arguments.
        /// </summary>
        private static object InvokeMethod(object? obj, string propertyName, BindingFlags bindingFlags, params object?[]? parameters)
        {
            return obj.GetType().InvokeMember(
                propertyName, bindingFlags, null, obj, parameters);
        }
    }
}

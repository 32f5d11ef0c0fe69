/*
 * Fetches events for the requested calendars through GoogleCalendarService and maps them to
 * activities. Each calendar becomes one group from the caller's factory. Each kept event becomes
 * an activity in that group. Timed events are always kept and clipped to the from–to window.
 * All-day events are kept only when they cover the whole window, compared as day-start-shifted
 * dates, and then fill it as inactive activities.
 */
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarImporter
    {
        private readonly GoogleCalendarService googleCalendarService;
        private readonly GlobalAppSettings globalAppSettings;

        public GoogleCalendarImporter(GoogleCalendarService googleCalendarService, GlobalAppSettings globalAppSettings)
        {
            this.googleCalendarService = googleCalendarService;
            this.globalAppSettings = globalAppSettings;
        }

        /// <summary>
        /// Blocks on the fetch task through .Result, so any failure surfaces here wrapped in an
        /// AggregateException.
        /// </summary>
        public Activity[] GetEvents(string timelineKey, Func<Group> createGroup, Func<Activity> createActivity, string[] calendarIds, DateTime from, DateTime to)
        {
            return googleCalendarService.GetCalendarEvents(timelineKey, from, to, calendarIds)
                .Result
                .SelectMany(ProcessCalendarGroup)
                .ToArray();

            IEnumerable<Activity> ProcessCalendarGroup(CalendarGroup calendarGroup)
            {
                var activityGroup = createGroup();
                // This is read before the title overwrites DisplayName, so DisplayKey keeps the
                // name the factory gave the new group.
                activityGroup.DisplayKey = activityGroup.DisplayName;
                activityGroup.SourceId = calendarGroup.Id;
                activityGroup.DisplayName = calendarGroup.Title;
                activityGroup.Color = calendarGroup.Color;
                // The day start shift is read once per calendar from a settings snapshot and used
                // for all of that calendar's events.
                var dayStartShift = globalAppSettings.GetSnapshot().GetDayStartShift();

                // A null CalendarEvents array makes this query throw when it is enumerated.
                return from calendarEvent in calendarGroup.CalendarEvents
                       let calendarEventInTimelineRange = IsEventInTimelineRange(calendarEvent, dayStartShift)
                       where calendarEventInTimelineRange
                       select GetCalendarEventActivity(activityGroup, calendarEvent, @from, to, createActivity);
            }

            bool IsEventInTimelineRange(CalendarEvent calendarEvent, DayStartShift dayStartShift)
            {
                // An all-day event passes only when it starts on or before the window's start date
                // and ends on or after its end date. An all-day event inside a longer window is
                // therefore dropped.
                return !calendarEvent.IsAllDay ||
                       (DateTimeHelper.FromUnshiftedDateTime(calendarEvent.StartTime) <= from.AsStartDate(dayStartShift) &&
                        DateTimeHelper.FromUnshiftedDateTime(calendarEvent.EndTime) >= to.AsStartDate(dayStartShift));
            }
        }

        private Activity GetCalendarEventActivity(Group activityGroup, CalendarEvent calendarEvent, DateTime from, DateTime to, Func<Activity> createActivity)
        {
            var activity = createActivity();
            activity.SourceId = calendarEvent.Id;
            // For example, Summary "Standup" with Location "Room 4" gives "Standup (Room 4)"; an
            // empty location adds nothing.
            activity.DisplayName = calendarEvent.Summary + (!string.IsNullOrEmpty(calendarEvent.Location) ? $" ({calendarEvent.Location})" : "");
            activity.Group = activityGroup;
            var description = calendarEvent.Description;
            activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(description);
            activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(description);
            if (calendarEvent.IsAllDay)
            {
                // All-day events take the whole window and are marked inactive rather than keeping
                // their own dates.
                activity.StartTime = from;
                activity.EndTime = to;
                activity.IsActive = false;
            }
            else
            {
                // Clipping: an event from 08:00 to 10:00 in a 09:00–17:00 window becomes
                // 09:00–10:00.
                activity.StartTime = calendarEvent.StartTime > from ? calendarEvent.StartTime : from;
                activity.EndTime = calendarEvent.EndTime < to ? calendarEvent.EndTime : to;
            }

            return activity;
        }
    }
}

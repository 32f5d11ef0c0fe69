/*
 * Lazily yields a Google Calendar timeline's activities for a range of local dates, newest first,
 * querying the importer once per day. Each day's bounds come from the configured day start shift,
 * and no importer call happens until enumeration begins.
 */
namespace ClientPlugins.Timelines.GoogleCalendar
{
    using Finkit.ManicTime.Client.Plugins;
    using Finkit.ManicTime.Common;
    using Finkit.ManicTime.Plugins;
    using Finkit.ManicTime.Plugins.Activities;
    using Finkit.ManicTime.Plugins.Groups;
    using Finkit.ManicTime.Plugins.Timelines;
    using Finkit.ManicTime.Shared.AppSettings;
    using Finkit.ManicTime.Shared.DayStartShifting;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class GoogleCalendarActivityFetcher : IActivityFetcher
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;

        private readonly GoogleCalendarImporter _googleCalendarImporter;

        private readonly GlobalAppSettings _globalAppSettings;

        public GoogleCalendarActivityFetcher(
            ITimelineEntityFactory timelineEntityFactory,
            GoogleCalendarImporter googleCalendarImporter,
            GlobalAppSettings globalAppSettings)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _googleCalendarImporter = googleCalendarImporter;
            _globalAppSettings = globalAppSettings;
        }

        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, bool matchAll)
        {
            // Read once, when iteration starts, and applied to both bounds of every day.
            var dayStartShift = _globalAppSettings.GetSnapshot(null, false).GetDayStartShift();

            // Days run from endDate down to startDate, inclusive. For example, startDate 5 and
            // endDate 7 queries days 7, 6, then 5. If startDate exceeds endDate, nothing is
            // yielded.
            for (int localDate = endDate; localDate >= startDate; localDate--)
            {
                // The timeline must be a GoogleCalendarTimeline or the cast throws. Each window
                // runs from this day's shifted start to the next day's shifted start.
                var activities = _googleCalendarImporter.GetEvents(
                        ((GoogleCalendarTimeline)timeline).TimelineKey,
                        createGroup: () => _timelineEntityFactory.Create<Group>(timeline),
                        createActivity: () => _timelineEntityFactory.Create<Activity>(timeline),
                        ((GoogleCalendarTimeline)timeline).CalendarsToShow,
                        WindowsDayStartShiftHelper.AsStartDateTime(localDate, (TimeSpan)dayStartShift),
                        WindowsDayStartShiftHelper.AsStartDateTime(localDate + 1, (TimeSpan)dayStartShift));

                // Sorting each day by descending end time keeps the whole sequence newest first.
                foreach (var activity in activities.OrderByDescending(a => a.EndTime))
                {
                    yield return activity;
                }
            }
        }
    }
}

/*
 * Loads Google Calendar events for a day view on a queued work item and reports them through a
 * callback. Each timeline gets its own call with a one-entry dictionary. A failing timeline is
 * reported with a null result and its exception, and the remaining timelines still load.
 */
namespace ClientPlugins.Timelines.GoogleCalendar
{
    using Finkit.ManicTime.Client.Views.DayView;
    using Finkit.ManicTime.Plugins;
    using Finkit.ManicTime.Plugins.Activities;
    using Finkit.ManicTime.Plugins.Folders;
    using Finkit.ManicTime.Plugins.Groups;
    using Finkit.ManicTime.Plugins.Timelines;
    using Finkit.ManicTime.Shared.Helpers;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class GoogleCalendarDayViewLoader : IDayViewLoader
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;

        private readonly GoogleCalendarImporter _googleCalendarImporter;

        public GoogleCalendarDayViewLoader(
            ITimelineEntityFactory timelineEntityFactory,
            GoogleCalendarImporter googleCalendarImporter)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _googleCalendarImporter = googleCalendarImporter;
        }

        public void BeginLoad(
            Dictionary<Timeline, object> timelinesWithTimestamps,
            DateTime fromLocalTime,
            DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            // BeginLoad returns at once, and onLoadComplete runs on the queued work item rather
            // than the caller's thread.
            ThreadHelper.QueueUserWorkItem(delegate
            {
                try
                {
                    foreach (var timeline in timelinesWithTimestamps.Keys)
                    {
                        try
                        {
                            // One call covers the whole fromLocalTime to toLocalTime range. A
                            // timeline that is not a GoogleCalendarTimeline fails the cast and is
                            // handled by the catch below.
                            var activities = _googleCalendarImporter.GetEvents(
                                ((GoogleCalendarTimeline)timeline).TimelineKey,
                                createGroup: () => _timelineEntityFactory.Create<Group>(timeline),
                                createActivity: () => _timelineEntityFactory.Create<Activity>(timeline),
                                ((GoogleCalendarTimeline)timeline).CalendarsToShow, fromLocalTime, toLocalTime);

                            // The result carries an empty folder array.
                            onLoadComplete(
                                new Timeline[] { timeline }.ToDictionary(t => t, t => new DayViewLoadResult(activities, new Folder[0], null)),
                                null);
                        }
                        catch (Exception ex)
                        {
                            // A null result with the exception marks only this timeline as failed,
                            // and the loop continues.
                            onLoadComplete(
                                new Timeline[] { timeline }.ToDictionary(t => t, t => (DayViewLoadResult)null),
                                ex);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Reached when something outside the per-timeline handling throws, such as the
                    // failure callback. Every timeline, including any already reported, then gets
                    // null with that exception.
                    onLoadComplete(
                        timelinesWithTimestamps.Keys.ToDictionary(t => t, t => (DayViewLoadResult)null),
                        ex);
                }
            });
        }
    }
}

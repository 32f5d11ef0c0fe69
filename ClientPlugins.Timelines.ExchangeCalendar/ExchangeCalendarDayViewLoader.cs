using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    /// <summary>
    /// Loads calendar appointments for each requested timeline on a background thread and reports
    /// every result in one callback.
    /// </summary>
    public class ExchangeCalendarDayViewLoader : IDayViewLoader
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly Office365Credentials _credentials;
        private readonly Office365CalendarService _office365CalenderService;
        private readonly IPE _ipe;
        private readonly GlobalAppSettings _globalAppSettings;

        public ExchangeCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, Office365Credentials credentials, Office365CalendarService office365CalenderService, IPE ipe, GlobalAppSettings globalAppSettings)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _credentials = credentials;
            _office365CalenderService = office365CalenderService;
            _ipe = ipe;
            _globalAppSettings = globalAppSettings;
        }

        public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {

            // The fetches run off the calling thread, so onLoadComplete is invoked on the worker
            // thread, not the caller's.
            ThreadHelper.QueueUserWorkItem(delegate
            {
                var toReturn = new Dictionary<Timeline, DayViewLoadResult>();

                foreach (var timeline in timelinesWithTimestamps.Keys)
                {
                    Func<Group> getNewGroup = () => _timelineEntityFactory.Create<Group>(timeline);
                    Func<Activity> getNewActivity = () => _timelineEntityFactory.Create<Activity>(timeline);

                    // Credentials are refreshed once per timeline, just before that timeline's
                    // appointments are fetched.
                    Office365Credentials.Update(_credentials, _globalAppSettings, _ipe, getNewGroup, getNewActivity, LogDestination.Plugin);

                    // No query filter is applied here, so every appointment in the time range is
                    // loaded.
                    var activities = _office365CalenderService.GetAppointments_Office365(timeline, fromLocalTime, toLocalTime, null, false).ToArray();

                    // Calendar timelines have no folders, so an empty array is passed.
                    var dayViewLoadResult = new DayViewLoadResult(activities, new Folder[0], null);
                    toReturn[timeline] = dayViewLoadResult;
                }

                // The exception argument is always null here; an exception thrown inside the loop
                // skips this callback entirely.
                onLoadComplete(toReturn, null);
            });
        }
    }
}

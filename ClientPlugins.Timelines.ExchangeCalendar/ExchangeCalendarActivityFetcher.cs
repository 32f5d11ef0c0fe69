using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    /// <summary>
    /// Lists calendar appointments as timeline activities for a range of days, plus the
    /// earliest-ending appointment of the day after the range.
    /// </summary>
    public class ExchangeCalendarActivityFetcher : IActivityFetcher
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly Office365Credentials _credentials;
        private readonly Office365CalendarService _office365CalenderService;
        private readonly IPE _ipe;
        private readonly GlobalAppSettings _globalAppSettings;

        public ExchangeCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, Office365Credentials credentials,
            Office365CalendarService office365CalenderService, IPE ipe, GlobalAppSettings globalAppSettings)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _credentials = credentials;
            _office365CalenderService = office365CalenderService;
            _ipe = ipe;
            _globalAppSettings = globalAppSettings;
        }

        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, bool matchAll)
        {
            Func<Group> getNewGroup = () => _timelineEntityFactory.Create<Group>(timeline);
            Func<Activity> getNewActivity = () => _timelineEntityFactory.Create<Activity>(timeline);

            // Credentials are refreshed on every enumeration, before any fetch, so each call uses
            // current sign-in details.
            Office365Credentials.Update(_credentials, _globalAppSettings, _ipe, getNewGroup, getNewActivity, LogDestination.Plugin);

            // Being an iterator, nothing here runs until the caller starts enumerating; the
            // credential refresh happens then too.
            foreach (Activity activity in _office365CalenderService.GetAppointments_Office365(timeline, startDate, endDate, query, matchAll))
            {
                yield return activity;
            }

            // Fetches the single day after the range and keeps only the appointment that ends
            // first, or nothing if that day is empty.
            var activitiesForTheNextDay = _office365CalenderService.GetAppointments_Office365(timeline, endDate, endDate + 1, query, matchAll).OrderBy(a => a.EndTime).Take(1);
            foreach (Activity activity in activitiesForTheNextDay)
            {
                // Holds whenever EndTime is a valid DateTime, since any time is before one
                // millisecond past the next midnight.
                if (activity.EndTime < activity.EndTime.Date.AddDays(1).AddMilliseconds(1))
                {
                    yield return activity;
                }
            }
        }
    }
}

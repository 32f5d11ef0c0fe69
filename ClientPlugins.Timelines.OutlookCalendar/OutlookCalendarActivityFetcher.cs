/*
 * Lazily yields Outlook calendar events for a timeline one day at a time, walking from the last
 * day back to the first. The global day-start shift is read once per enumeration and sets each
 * day's window. Events are read through OutlookCalendarImporter, using factories that create
 * groups and activities owned by the timeline. The query and matchAll arguments are not read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;

namespace ClientPlugins.Timelines.OutlookCalendar
{
	public class OutlookCalendarActivityFetcher : IActivityFetcher
	{
		private readonly ITimelineEntityFactory _timelineEntityFactory;
		private readonly GlobalAppSettings _globalAppSettings;

		public OutlookCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory,
			GlobalAppSettings globalAppSettings)
		{
			_timelineEntityFactory = timelineEntityFactory;
			_globalAppSettings = globalAppSettings;
		}

		public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, bool matchAll)
		{
			var dayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShift();

			// Both bounds are inclusive and the days run backwards, so startDate 8 and endDate 10
			// visit 10, 9, 8; if startDate is greater than endDate, nothing is yielded.
			for (var date = endDate; date >= startDate; --date)
			{
				// The cast throws InvalidCastException for any other timeline type, and only once
				// enumeration starts.
				var outlookCalendarTimeline = (OutlookCalendarTimeline) timeline;

				var events = OutlookCalendarImporter.GetEvents(
					outlookCalendarTimeline.OutlookCalendars,
					outlookCalendarTimeline.UseCategories,
					() => _timelineEntityFactory.Create<Group>(outlookCalendarTimeline),
					() => _timelineEntityFactory.Create<Activity>(outlookCalendarTimeline),
					date.AsStartDateTime((TimeSpan) dayStartShift),
					(date + 1).AsStartDateTime((TimeSpan) dayStartShift),
					(TimeSpan) dayStartShift);

				// Events are sorted by end time, latest first, within each day only.
				foreach (var @event in events.OrderByDescending(a => a.EndTime))
				{
					yield return @event;
				}
			}
		}
	}
}

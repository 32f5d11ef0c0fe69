/*
 * Loads Outlook calendar events for the day view on a background work item so the caller is not
 * blocked. Each timeline is reported on its own through onLoadComplete, with a one-entry
 * dictionary and a null exception on success. The timestamp values in the dictionary are never
 * read. A failure for one timeline is logged and reported with a null result, and the loop goes on
 * to the next timeline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.OutlookCalendar
{
	public class OutlookCalendarDayViewLoader : IDayViewLoader
	{
		private readonly ITimelineEntityFactory _timelineEntityFactory;
		private readonly GlobalAppSettings _globalAppSettings;

		public OutlookCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory,
			GlobalAppSettings globalAppSettings)
		{
			_timelineEntityFactory = timelineEntityFactory;
			_globalAppSettings = globalAppSettings;
		}

		public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime,
			DateTime toLocalTime,
			Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
		{
			ThreadHelper.QueueUserWorkItem(() =>
			{
				try
				{
					foreach (var timeline in timelinesWithTimestamps.Keys)
					{
						try
						{
							var t = (OutlookCalendarTimeline) timeline;

							// The result holds the imported events, an empty folder array and a
							// null third argument; the day-start shift is read again for each
							// timeline.
							onLoadComplete(new[] {timeline}.ToDictionary(a => a, a => new DayViewLoadResult(OutlookCalendarImporter.GetEvents(
									t.OutlookCalendars,
									t.UseCategories,
									() => _timelineEntityFactory.Create<Group>(t),
									() => _timelineEntityFactory.Create<Activity>(t),
									fromLocalTime,
									toLocalTime,
									(TimeSpan) _globalAppSettings.GetSnapshot().GetDayStartShift()),
								new Folder[0],
								null)), null);
						}
						catch (Exception e)
						{
							ApplicationLog.WriteError(e);
							// A failed timeline gets a null result with its exception, so the
							// callback must handle null results.
							onLoadComplete(new[] {timeline}.ToDictionary(a => a, a => (DayViewLoadResult) null), e);
						}
					}
				}
				catch (Exception e)
				{
					ApplicationLog.WriteError(e);
					// The outer catch reports every timeline as null, including any already
					// reported, so a timeline may be reported twice.
					onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(a => a, a => (DayViewLoadResult) null), e);
				}
			});
		}
	}
}

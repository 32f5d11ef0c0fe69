/*
 * Turns calendar items into activities for a requested period. The items come either from Exchange
 * Web Services, using a stored user name and password, or from Office 365, using the timeline's
 * access token. GetEvents picks the source, fetches one extra day on each side of the period, and
 * hands the items to the matching GetActivities overload. Each overload puts its results in one
 * freshly made group named Calendar. All-day items are kept only when they begin at the shifted
 * period start and are then stretched over the whole period; timed items outside the period are
 * dropped and the rest are clipped to it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Exchange365WS;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using Finkit.ManicTime.Shared.Helpers;
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
	// ReSharper disable once IdentifierTypo
	// ReSharper disable once InconsistentNaming
	public static class ExchangeCalendarImporter
	{
		public static Activity[] GetEvents(
			ExchangeCalendarTimeline timeline,
			Func<Group> getNewGroup,
			Func<Activity> getNewActivity,
			DateTime from,
			DateTime to,
			Office365CalendarService office365CalenderService,
			Func<string, string> decryptPassword,
			TimeSpan dayStartShift)
		{
			// Exchange credentials take precedence; the access-token path is used only when either
			// the password or the user name property is missing.
			if (timeline.Properties.TryGetValue(ResourceStrings.GetString(12341), out var passwordEncrypted) &&
				timeline.Properties.TryGetValue(ResourceStrings.GetString(12390), out var username))
			{
				// The fetch window is widened by a day at each end so that items near the period
				// edges are still returned; GetActivities then filters them back to the period.
				// The stored password is decrypted right before this call.
				var calendarItems = ExchangeCalendarService.GetCalendarItems((string)username, decryptPassword.Invoke((string)passwordEncrypted), from.AddDays(-1), to.AddDays(1));
				return GetActivities(getNewActivity, getNewGroup, calendarItems.ToArray(), from, to, dayStartShift);
			}
			
			if (timeline.AccessToken != null)
			{

				// Result blocks until the Office 365 request finishes; a faulted task surfaces
				// here as an AggregateException thrown out of GetEvents.
				Office365CalendarItem[] calendarItems = office365CalenderService.GetCalendarItems(from.AddDays(-1), to.AddDays(1), timeline).Result;
				// The mailbox time zone setting is fetched so that GetActivities can place item
				// times at a UTC offset.
				Office365TimeZoneSetting timezoneSetting = office365CalenderService.GetTimezoneSetting(timeline).Result;

				return GetActivities(getNewActivity, getNewGroup, calendarItems, from, to, dayStartShift, timezoneSetting);
			}
			
			// Reached when neither the credential pair nor an access token is present.
			throw new Exception("Before importing activities from Exchange you have to enter username and password");
		}

		private static Activity[] GetActivities(Func<Activity> getNewActivity, Func<Group> getNewGroup,
			Office365CalendarItem[] calendarItem, DateTime startDate, DateTime endDate, TimeSpan dayStartShift, Office365TimeZoneSetting timezoneSetting)
		{
			var activities = new List<Activity>();
			var group = getNewGroup();
			group.DisplayName = "Calendar";
			group.Color = ColorHelper.RgbValuesToColor(127, 204, 255);
			group.DisplayKey = group.DisplayName;
			group.SourceId = "Calendar";

			// FindSystemTimeZoneById throws if the mailbox zone id is not known on this machine,
			// which aborts the whole import.
			var timeZone = TimeZoneInfo.FindSystemTimeZoneById(timezoneSetting.TimeZone);

			foreach (var calendarActivity in calendarItem)
			{
				// An all-day item is kept only when its start equals the shifted start of the
				// requested period; every other all-day item, including those brought in by the
				// widened fetch, is skipped.
				if (calendarActivity.isAllDay
					&& startDate.GetShiftedTime(dayStartShift) != calendarActivity.start.dateTime)
				{
					continue;
				}

				// The offset is taken at the item's start and reused for its end. Example: a
				// dateTime of 09:00 with a +02:00 offset becomes 11:00+02:00, the instant 09:00
				// UTC.
				var utcOffset = timeZone.GetUtcOffset(calendarActivity.start.dateTime);

				var start = new DateTimeOffset(calendarActivity.start.dateTime.Add(utcOffset), utcOffset);
				var end = new DateTimeOffset(calendarActivity.end.dateTime.Add(utcOffset), utcOffset);

				// DateTimeOffset comparisons compare instants, so the period bounds, labelled with
				// the item's offset, are read as wall time at that offset.
				var shiftedStart = new DateTimeOffset(startDate.GetShiftedTime(dayStartShift),start.Offset);
				var shiftedEnd = new DateTimeOffset(endDate.GetShiftedTime(dayStartShift), start.Offset);
				
				if (!calendarActivity.isAllDay)
				{
					// Items that only touch a period edge, such as one ending exactly at the
					// period start, are kept.
					if (start > shiftedEnd)
					{
						continue;
					}

					if (end < shiftedStart)
					{
						continue;
					}
				}

				var activity = getNewActivity();				
				activity.SourceId = calendarActivity.id;

				// Example: subject Standup, location Room 4 and categories Work and Team give
				// "Standup (Room 4) [Work, Team]"; an empty location or missing categories drop
				// their part.
				activity.DisplayName = calendarActivity.subject +
				                       (string.IsNullOrEmpty(calendarActivity.location.displayName) ? "" : $" ({calendarActivity.location.displayName})") +
				                       (calendarActivity.categories != null && calendarActivity.categories.Count > 0 ? $" [{string.Join(", ", calendarActivity.categories)}]" : "");
				activity.Group = group;

				var description = calendarActivity.subject;

				activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(description);
				activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(description);

				if (calendarActivity.isAllDay)
				{
					// All-day items cover the entire requested period and are marked inactive.
					activity.StartTime = startDate;
					
					activity.EndTime = endDate;
					activity.IsActive = false;
				}
				else
				{
					// Timed items are clipped to the shifted period; an item from 08:00 to 10:00
					// against a period starting at 09:00 becomes 09:00 to 10:00.
					activity.StartTime =  (shiftedStart > start ? shiftedStart : start);
				
					activity.EndTime = (shiftedEnd < end ? shiftedEnd : end);
				}

				activities.Add(activity);
			}

			return activities.ToArray();
		}

		private static Activity[] GetActivities(Func<Activity> getNewActivity, Func<Group> getNewGroup,
			CalendarItemType[] calendarItem, DateTime startDate, DateTime endDate, TimeSpan dayStartShift)
		{
			var activities = new List<Activity>();
			var group = getNewGroup();
			group.DisplayName = "Calendar";
			group.Color = ColorHelper.RgbValuesToColor(127, 204, 255);
			group.DisplayKey = group.DisplayName;
			group.SourceId = "Calendar";

			foreach (var calendarActivity in calendarItem)
			{
				// EWS times are converted to the machine's local time, so the checks below use the
				// local zone rather than a mailbox setting.
				var start = calendarActivity.Start.ToLocalTime();
				var end = calendarActivity.End.ToLocalTime();

				if (calendarActivity.IsAllDayEvent
					&& startDate.GetShiftedTime(dayStartShift) != start)
				{
					continue;
				}

				// As above, a timed item outside the period, which the widened fetch window returns, is skipped.
				if (!calendarActivity.IsAllDayEvent && (start > endDate || end < startDate))
				{
					continue;
				}

				var activity = getNewActivity();				
				activity.SourceId = calendarActivity.ItemId.Id;

				activity.DisplayName = calendarActivity.Subject +
				                       (string.IsNullOrEmpty(calendarActivity.Location) ? "" : $" ({calendarActivity.Location})") +
				                       (calendarActivity.Categories == null || calendarActivity.Categories.Length == 0 ? "" : $" [{string.Join(", ", calendarActivity.Categories)}]");
				activity.Group = group;

				var description = calendarActivity.Subject;

				activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(description);
				activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(description);

				if (calendarActivity.IsAllDayEvent)
				{
					activity.StartTime = startDate;
				
					activity.EndTime = endDate;
					activity.IsActive = false;
				}
				else
				{
					// Timed items are clipped to the unshifted period here, while the Office 365
					// overload clips to the shifted bounds.
					activity.StartTime = (startDate > start ? startDate : start);
				
					activity.EndTime = (endDate < end ? endDate : end);
				}

				activities.Add(activity);
			}

			return activities.ToArray();
		}
	}
}

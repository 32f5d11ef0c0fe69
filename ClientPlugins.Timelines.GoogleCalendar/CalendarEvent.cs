/*
 * Converts a Google Calendar API event into a plain event record with wall-clock start and end
 * times and an all-day flag. The time zone comes from the event's start, or from the calendar's
 * zone when the event has none. All-day events are recognised by a missing timed start and read
 * from their date-only fields. Timed events go through ParseDateTimeOffset.
 */
using Google.Apis.Calendar.v3.Data;
using System;
using System.Globalization;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class CalendarEvent
    {
        public string? Id { get; set; }

        public DateTime StartTime { get; set; }

        public DateTime EndTime { get; set; }

        public string? Summary { get; set; }

        public string? Description { get; set; }

        public string? Location { get; set; }

        public bool IsAllDay { get; set; }

        public static CalendarEvent FromGoogleEvent(Event googleEvent, string calendarTimeZone)
        {
            var calendarEventTimeZone = googleEvent.Start.TimeZone ?? calendarTimeZone;
            // FindSystemTimeZoneById throws when the id is unknown to the system, so one bad zone
            // id fails the whole conversion.
            var timezoneInfo = TimeZoneInfo.FindSystemTimeZoneById(calendarEventTimeZone);

            bool isAllDay = googleEvent.Start.DateTimeRaw == null;
            var eventStart = isAllDay
                ? DateTimeOffset.ParseExact(googleEvent.Start.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture)
                : ParseDateTimeOffset(googleEvent.Start.DateTimeRaw);
            // The parsed clock ticks are kept and only the offset is replaced, so StartTime keeps
            // the clock time as written; for example "...T09:00:00+01:00" yields 09:00.
            var eventStartForCalendarTimeZone = new DateTimeOffset(eventStart.Ticks, timezoneInfo.GetUtcOffset(eventStart));

            var eventEnd = isAllDay
                ? DateTimeOffset.ParseExact(googleEvent.End.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture)
                : ParseDateTimeOffset(googleEvent.End.DateTimeRaw);
            // The offset is looked up at the start instant, so start and end share one offset even
            // if a daylight-saving change falls between them.
            var eventEndForCalendarTimeZone = new DateTimeOffset(eventEnd.Ticks, timezoneInfo.GetUtcOffset(eventStart));

            return new CalendarEvent
            {
                Id = googleEvent.Id,
                Summary = googleEvent.Summary,
                Description = googleEvent.Description,
                StartTime = eventStartForCalendarTimeZone.DateTime,
                EndTime = eventEndForCalendarTimeZone.DateTime,
                Location = googleEvent.Location,
                IsAllDay = isAllDay
            };
        }

        /// <summary>
        /// The format allows zero to three fraction digits (FFF) and needs a zzz offset such as
        /// "+02:00".
        /// </summary>
        internal static DateTimeOffset ParseDateTimeOffset(string input)
        {
            if (DateTimeOffset.TryParseExact(input, "yyyy'-'MM'-'dd'T'HH':'mm':'ss.FFFzzz", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var dateTimeOffset))
            {
                return dateTimeOffset;
            }

            // This is reached only when TryParseExact failed, so it throws FormatException
            // carrying the input.
            return DateTimeOffset.ParseExact(input, "yyyy'-'MM'-'dd'T'HH':'mm':'ss.FFFzzz", CultureInfo.InvariantCulture);
        }
    }
}

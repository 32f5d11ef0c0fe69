using System;
using System.Collections.Generic;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    /// <summary>
    /// A calendar event as the calendar API's "value" array gives it; times are in UTC, as the
    /// service is asked for.
    /// </summary>
    public class Office365CalendarItem
    {
        public string id { get; set; }
        public string subject { get; set; }
        public Office365Location location { get; set; }
        public List<string> categories { get; set; }
        public bool isAllDay { get; set; }
        public Office365DateTime start { get; set; }
        public Office365DateTime end { get; set; }

        public class Office365Location
        {
            public string displayName { get; set; }
        }

        public class Office365DateTime
        {
            public DateTime dateTime { get; set; }
        }
    }
}

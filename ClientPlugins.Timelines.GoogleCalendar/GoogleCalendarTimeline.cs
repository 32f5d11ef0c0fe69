/*
 * Extends the plugin Timeline base with two settings, a group color and a list of calendars to
 * show, both stored in the inherited Properties collection keyed by the property's own name. Reads
 * go through the base helper GetPropertyValueOrDefault, and writes assign by key, so a later write
 * replaces the earlier value.
 */
using Finkit.ManicTime.Plugins.Timelines;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using Google.Apis.Util;
using System;
using System.Collections.Concurrent;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using System.Windows.Controls;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarTimeline : Finkit.ManicTime.Plugins.Timelines.Timeline
    {
        public int GroupColor
        {
            get
            {
                return GetPropertyValueOrDefault<int>(nameof(GroupColor));
            }
            // The cast throws InvalidCastException unless Properties is a ConcurrentDictionary at
            // runtime; CalendarsToShow's setter relies on the same cast.
            set
            {
                ((ConcurrentDictionary<string, object>)Properties)[nameof(GroupColor)] = value;
            }
        }
        public string[] CalendarsToShow
        {
            get
            {
                return GetPropertyValueOrDefault<string[]>(nameof(CalendarsToShow));
            }
            set
            {
                ((ConcurrentDictionary<string, object>)Properties)[nameof(CalendarsToShow)] = value;
            }
        }

        /// <summary>
        /// All arguments pass to the base unchanged, and no state of its own is set up.
        /// </summary>
        public GoogleCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName) : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
        {
        }
    }
}

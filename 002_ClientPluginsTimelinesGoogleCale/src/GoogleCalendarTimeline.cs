using Oblatix.ManicTime.Client.Main.Plugins.Timelines;
using Oblatix.ManicTime.Common;
using Oblatix.ManicTime.Extensions;
using Oblatix.ManicTime.Plugins;
using Oblatix.ManicTime.Plugins.Timelines;
using Oblatix.ManicTime.Shared.Milestones;
using Oblatix.ManicTime.Shared.RawTimelineData;
using Oblatix.ManicTime.Shared.RawTimelineData.Data;
using Oblatix.ManicTime.Shared.RawTimelineData.Info;
using Oblatix.ManicTime.Utils;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using Google.Apis.Util;
using Oblatix.ManicTime.Common.FormFields;
using Oblatix.ManicTime.Common.Forms;
using System;
using System.Collections.Concurrent;
using Oblatix.ManicTime.Plugins.Timelines.TimelineConfiguration;
using Oblatix.ManicTime.Common.Timelines.Configuration.Forms;
using Oblatix.ManicTime.Client.Main;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Oblatix.ManicTime.Extensions.FormFields;
using System.Windows.Controls;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    /// <summary>
    /// Timeline that carries its own settings in the base Properties bag instead of in fields, so
    /// the values travel with whatever reads or stores that bag.
    /// </summary>
    public class GoogleCalendarTimeline : Oblatix.ManicTime.Plugins.Timelines.Timeline
    {
        public int GroupColor
        {
            get
            {
                // GetPropertyValueOrDefault returns the type's default when the key was never set,
                // so a new timeline reads 0 here.
                return GetPropertyValueOrDefault<int>(nameof(GroupColor));
            }
            // The setter casts Properties to ConcurrentDictionary and throws InvalidCastException
            // if the base holds any other dictionary type.
            set
            {
                ((ConcurrentDictionary<string, object>)Properties)[nameof(GroupColor)] = value;
            }
        }
        public string[] CalendarsToShow
        {
            get
            {
                // Unset reads as the default for string[], which is null rather than an empty
                // array, so callers must check for null.
                return GetPropertyValueOrDefault<string[]>(nameof(CalendarsToShow));
            }
            set
            {
                ((ConcurrentDictionary<string, object>)Properties)[nameof(CalendarsToShow)] = value;
            }
        }

        public GoogleCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName) : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
        {
        }
    }
}

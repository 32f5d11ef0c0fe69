/*
 * Registers an Outlook calendar timeline type with the client host. Constructing the plugin sets
 * the type's display name and activity icon and registers a factory that builds
 * OutlookCalendarTimeline instances. It also registers the day view loader, the activity fetcher
 * and the add-timeline wizard view model. The service configurator supplies those dependencies to
 * the container. Each timeline keeps its settings, the chosen calendars and the category flag, in
 * its Properties dictionary, and the getters fill in defaults on first read.
 */
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Plugins;
using ManicTime;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Xaml;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    [Plugin]
    public class OutlookCalendarPlugin
    {
        private const string PluginNameKey = "ManicTime.Plugin.OutlookCalendar.Name";

        /// <summary>
        /// SourceTypeName and TimelineTypeName hold the same string, and the registrations below
        /// key some items by one and some by the other, so changing only one would separate the
        /// source type from its loader, fetcher and wizard.
        /// </summary>
        public const string SourceTypeName = "ManicTime/OutlookCalendar";
        public const string TimelineTypeName = "ManicTime/OutlookCalendar";

        public OutlookCalendarPlugin(
            ITranslator translator,
            TimelineTypeFactory timelineTypeFactory,
            ISourceTypeRegistry sourceTypeRegistry,
            OutlookCalendarDayViewLoader loader,
            OutlookCalendarActivityFetcher activityFetcher,
            Func<AddOutlookCalendarSourceTimelineViewModel> createAddOutlookCalendarSourceTimelineViewModel)
        {
            var timelineType = TimelineType.Get(TimelineTypeName);
            // The translation is fetched on each call rather than cached here.
            timelineType.GetDefaultDisplayName =
                () => translator.GetTranslation(PluginNameKey);
            // Every activity gets the same embedded icon, and all four arguments are ignored.
            timelineType.GetActivityIconPath =
                (rv, p, a, d) => "/ClientPlugins.Timelines.OutlookCalendar;component/Images/Icons.png?height=12";


            // The factory lambda builds a fresh timeline each call, passing the source type name
            // as its type and the timeline type name as its generic type.
            timelineTypeFactory.Register(
                () => new OutlookCalendarTimeline(
                    timelineType,
                    SourceTypeName,
                    TimelineTypeName,
                    t =>
                    {
                        // Falls back to the translated name set on the timeline type above.
                        return t.TimelineType.GetDefaultDisplayName();
                    }));

            sourceTypeRegistry.RegisterDayViewLoader(TimelineTypeName, loader);
            sourceTypeRegistry.RegisterActivityFetcher(TimelineTypeName, activityFetcher);
            sourceTypeRegistry.RegisterAddTimelineViewModelFactory(TimelineTypeName, createAddOutlookCalendarSourceTimelineViewModel);
            sourceTypeRegistry.RegisterSourceType(new SourceType(SourceTypeName, () => translator.GetTranslation(PluginNameKey)));
        }
    }
    public class OutlookCalendarPluginServiceConfigurator : IServiceConfigurator
    {
        public void ConfigureServices(IServiceCollection services)
        {
            // The loader and fetcher are singletons, so one instance of each serves every
            // timeline; the wizard view model is transient, so each resolution starts with fresh
            // state.
            services.AddSingleton<OutlookCalendarDayViewLoader>();
            services.AddSingleton<OutlookCalendarActivityFetcher>();
            services.AddTransient<AddOutlookCalendarSourceTimelineViewModel>();

        }
    }



    public class OutlookCalendar
    {
        public string Name { get; set; }
        public int Color { get; set; }
        public string OutlookCalendarId { get; set; }
    }




    public class OutlookCalendarTimeline : Timeline
    {

        /// <summary>
        /// Gets or sets the list of Outlook Calendars the time will be fetched from.
        /// </summary>
        public List<OutlookCalendar> OutlookCalendars
        {
            // When nothing is stored yet, a new empty list is written back through the setter, so
            // items added to the returned list are kept in Properties rather than lost.
            get =>
                GetPropertyValueOrDefault<List<OutlookCalendar>>("OutlookCalendars") ??
                    (OutlookCalendars = new List<OutlookCalendar>());
            set =>
                Properties["OutlookCalendars"] = value;
        }
        /// <summary>
        /// Gets or sets a value indicating whether the Outlook categories should be used when calculating the activties.
        /// </summary>
        public bool UseCategories
        {
            // The first read stores false, so even reading leaves the key present in Properties.
            get => GetPropertyValueOrDefault<bool?>("UseCategories") ?? (UseCategories = false);
            set => Properties["UseCategories"] = value;
        }

        public OutlookCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName) : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
        {
        }
    }
}

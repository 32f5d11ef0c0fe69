/*
 * Registers the Exchange calendar timeline with the host when the plugin is constructed, and
 * configures the services that construction depends on. The constructor builds one timeline type
 * that allows multiple instances. It then registers factories for timelines and their entities,
 * the day view loader, the activity fetcher, the add-timeline view model factory, and the source
 * type shown to users. Every registration uses the same type name, which ties the timeline to its
 * loader, fetcher and wizard.
 */
using System;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using Microsoft.Extensions.DependencyInjection;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
	[Plugin]
	public class ExchangeCalendarPlugin
	{
		const string ExchangeCalendarPluginIdName = "ManicTime.Plugin.ExchangeCalendar.Name";

		public ExchangeCalendarPlugin(ITranslator translator, ITimelineTypeRegistry timelineTypeRegistry,
			ISourceTypeRegistry sourceTypeRegistry,
			PluginContext pluginContext,
			ExchangeCalendarDayViewLoader loader,
			Func<AddExchangeCalendarSourceTimelineViewModel> createAddExchangeCalendarSourceTimelineViewModel,
			ExchangeCalendarActivityFetcher exchangeCalendarActivityFetcher)
		{
			// Display names and the description are passed as lambdas, so translations are looked
			// up when requested rather than at registration.
			var timelineType = new TimelineType(pluginContext.Spec,
				    ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
				    () => translator.GetTranslation(ExchangeCalendarPluginIdName))
				.WithAllowMultipleInstances();

			// Each timeline the factory creates takes its default display name from the timeline
			// type.
			timelineTypeRegistry.RegisterTimelineFactory(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, () => new ExchangeCalendarTimeline(timelineType, ExchangeCalendarLoaderPluginConstants.SourceTypeName, ExchangeCalendarLoaderPluginConstants.TimelineTypeName, timeline => timeline.TimelineType.GetDefaultDisplayName()));

			timelineTypeRegistry.RegisterTimeline(timelineType);
			// Activities on these timelines are SingleGroupActivity instances, matching the single
			// Calendar group the importer assigns.
			timelineTypeRegistry.RegisterTimelineEntityFactory(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, () => new SingleGroupActivity());
			

			sourceTypeRegistry.RegisterDayViewLoader(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, loader);
			sourceTypeRegistry.RegisterActivityFetcher(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, exchangeCalendarActivityFetcher);
			sourceTypeRegistry.RegisterAddTimelineViewModelFactory(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, createAddExchangeCalendarSourceTimelineViewModel);

			// The source type also carries a help topic, a 32-pixel icon and a translated
			// description for the list of sources.
			sourceTypeRegistry.RegisterSourceType(new SourceType(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, () => translator.GetTranslation(ExchangeCalendarPluginIdName), sortOrder: 500)
				.WithHelpTopic(WebTopics.HelpAddExchangeTimeline)
				.WithIcon32Path("ClientPlugins/Resources/ExchangeCalendarSourceIcon32.png")
				.WithGetDescription(() => translator.GetTranslation("ManicTime.Plugin.ExchangeCalendar.Description")));
		}
	}

	// ReSharper disable once IdentifierTypo
	// ReSharper disable once InconsistentNaming
	public class ExchangeCalendarPluginServiceConfigurator : ManicTime.IServiceConfigurator
	{
		/// <summary>
		/// The loader, fetcher and view model factory that the plugin constructor receives come
		/// from these registrations. The view model is transient, so each request gets a new
		/// instance, while the Office 365 authentication, credentials and calendar service are
		/// shared singletons.
		/// </summary>
		public void ConfigureServices(Microsoft.Extensions.DependencyInjection.IServiceCollection services)
		{
			services.AddSingleton<Office365Authentication>();
			services.AddSingleton<Office365Credentials>();
			services.AddTransient<AddExchangeCalendarSourceTimelineViewModel>();
			services.AddSingleton<Office365CalendarService>();

			services.AddSingleton<ExchangeCalendarActivityFetcher>();
			services.AddSingleton<ExchangeCalendarDayViewLoader>();
		}
	}
}

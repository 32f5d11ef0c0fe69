/*
 * Registers the plugin's services for dependency injection. There is one shared
 * GoogleCalendarService built on the plugin's content directory, one shared loader, fetcher and
 * importer, and a new wizard view model per resolution.
 */
using ManicTime;
using Microsoft.Extensions.DependencyInjection;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarPluginServiceConfigurator : IServiceConfigurator
    {
        private readonly PluginContext pluginContext;

        public GoogleCalendarPluginServiceConfigurator(PluginContext pluginContext)
        {
            this.pluginContext = pluginContext;
        }

        public void ConfigureServices(IServiceCollection services)
        {
            // This is built here because it takes the content directory path; every consumer,
            // including the importer, receives this same instance.
            services.AddSingleton(new GoogleCalendarService(pluginContext.ContentDir));

            services.AddSingleton<GoogleCalendarDayViewLoader>();
            services.AddSingleton<GoogleCalendarActivityFetcher>();
            services.AddSingleton<GoogleCalendarImporter>();
            services.AddTransient<AddGoogleCalendarTimelineViewModel>();
        }
    }
}

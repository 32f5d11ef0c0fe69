/*
 * Registers VisioRetriever as a singleton IDocumentRetreiver, so every resolve shares one instance
 * and its dictionary.
 */
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.Visio;

public class VisioPluginServiceConfigurator : IServiceConfigurator
{
    public void ConfigureServices(IServiceCollection services)
    {
        services.AddSingleton<IDocumentRetreiver, VisioRetriever>();
    }
}

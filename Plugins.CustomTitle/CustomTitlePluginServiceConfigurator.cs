/*
 * Builds the plugin's two retrievers by hand and registers them as singletons. The title retriever
 * is registered both as IDocumentRetreiver and as its own type, so both resolve to one instance.
 */
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.CustomTitle;

public class CustomTitlePluginServiceConfigurator : IServiceConfigurator
{
    private readonly PluginContext m_pluginContext;

    public CustomTitlePluginServiceConfigurator(PluginContext pluginContext)
    {
        m_pluginContext = pluginContext;
    }

    public void ConfigureServices(IServiceCollection services)
    {
        CustomTitleRetreiver customTitleRetreiver;
        JumpListRecentFileRetriever jumpListRecentFileRetriever = new();
        services.AddSingleton(jumpListRecentFileRetriever);
        // Receives the same jump-list instance registered above, so the plugin and the title
        // retriever share it.
        customTitleRetreiver = new CustomTitleRetreiver(m_pluginContext.AssemblyDir, m_pluginContext.ContentDir, jumpListRecentFileRetriever);
        services.AddSingleton<IDocumentRetreiver>(customTitleRetreiver);
        services.AddSingleton(customTitleRetreiver);
    }
}

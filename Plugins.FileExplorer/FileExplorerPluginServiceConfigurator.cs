/*
 * Registers FileExplorerRetriever as the IDocumentRetreiver implementation in the host's
 * dependency injection container.
 */
using Finkit.ManicTime.Shared;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.FileExplorer
{
    public class FileExplorerPluginServiceConfigurator : IServiceConfigurator
    {
        public void ConfigureServices(IServiceCollection services)
        {
            // As a singleton, every resolution shares one retriever instance.
            services.AddSingleton<IDocumentRetreiver, FileExplorerRetriever>();
        }
    }
}

/*
 * Registers InventorRetriever as a singleton IDocumentRetreiver, so the container hands out one
 * instance and, with it, one document cache.
 */
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;
using Plugins.AutoDeskInventor;

namespace Plugins.AutoDeskInventor;

public class AutoDeskInventorPluginServiceConfigurator : ManicTime.IServiceConfigurator
{
    public void ConfigureServices(IServiceCollection services)
    {
        services.AddSingleton<IDocumentRetreiver, InventorRetriever>();
    }
}

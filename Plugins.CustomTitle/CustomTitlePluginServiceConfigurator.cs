/*
 * Builds the plugin's services: one jump list retriever and one title retriever built from the
 * plugin's assembly and content directories, both registered as singletons.
 */
using ManicTime;
using Oblatix.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using Microsoft.Extensions.DependencyInjection;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle
{
    public class CustomTitlePluginServiceConfigurator : IServiceConfigurator
    {
        private readonly PluginContext _pluginContext;

        public CustomTitlePluginServiceConfigurator(PluginContext pluginContext)
        {
            _pluginContext = pluginContext;
        }

        public void ConfigureServices(IServiceCollection services)
        {
            var jumpListRecentFileRetriever = new JumpListRecentFileRetriever();
            services.AddSingleton(jumpListRecentFileRetriever);
            var customTitleRetreiver = new CustomTitleRetreiver(_pluginContext.AssemblyDir, _pluginContext.ContentDir, jumpListRecentFileRetriever);
            // The same title retriever instance is registered under the interface and its own
            // type, so both resolve to one object sharing the registered jump list retriever.
            services.AddSingleton<IDocumentRetreiver>(customTitleRetreiver);
            services.AddSingleton(customTitleRetreiver);
        }
    }
}

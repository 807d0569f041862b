/*
 * Registers the instance updater and ServerTagSource as singletons, the latter resolved through
 * ITagSource.
 */
using Oblatix.ManicTime.Common.TagSources;
using ManicTime;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.ManicTime.Common.Servers.ServerTags;

public class ServerTagsPluginServiceConfigurator : IServiceConfigurator
{
    public void ConfigureServices(IServiceCollection services)
    {
        services.AddSingleton<ServerTagSourceInstanceUpdater>();
        services.AddSingleton<ITagSource, ServerTagSource>();
    }
}

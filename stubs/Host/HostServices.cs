// The host application's own services, as the parts ask for them from the container.
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Common.Messaging;
using Oblatix.ManicTime.Common.Plugins.Timelines.Tags;
using Oblatix.ManicTime.Common.TagSources;
using Oblatix.ManicTime.Shared.AppSettings;

namespace HostStandIn
{
    public static class HostServices
    {
        public static IServiceCollection AddHostServices(this IServiceCollection services, GlobalAppSettings settings)
        {
            services.AddSingleton(settings);
            services.AddSingleton<IEventHub, EventHub>();
            services.AddSingleton<ITagSourceCache, TagSourceCache>();
            services.AddSingleton<TagSourceService>();
            services.AddSingleton<MessageClient>();
            return services;
        }
    }
}

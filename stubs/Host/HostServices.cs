// The host application's own services, as the parts ask for them from the container.
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Client;
using Oblatix.ManicTime.Client.Timelines.Messaging;
using Oblatix.ManicTime.Client.Views;
using Oblatix.ManicTime.Common;
using Oblatix.ManicTime.Common.Messaging;
using Oblatix.ManicTime.Common.Servers.Repositories;
using Oblatix.ManicTime.Plugins;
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
            services.AddSingleton<TimelineRegistry>();
            services.AddSingleton<ITimelineTypeRegistry>(sp => sp.GetRequiredService<TimelineRegistry>());
            services.AddSingleton<ISourceTypeRegistry>(sp => sp.GetRequiredService<TimelineRegistry>());
            services.AddSingleton<ITimelineFactory>(sp => sp.GetRequiredService<TimelineRegistry>());
            services.AddSingleton<ITimelineEntityFactory>(sp => sp.GetRequiredService<TimelineRegistry>());
            services.AddSingleton<ITranslator, Translator>();
            services.AddSingleton<IPE, PlainPasswordProtection>();
            services.AddSingleton<TimelinesMessageClient>();
            return services;
        }
    }
}

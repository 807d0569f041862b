// The host application's own services, as the parts ask for them from the container.
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Shared.AppSettings;

namespace HostStandIn
{
    public static class HostServices
    {
        public static IServiceCollection AddHostServices(this IServiceCollection services, GlobalAppSettings settings)
        {
            services.AddSingleton(settings);
            return services;
        }
    }
}

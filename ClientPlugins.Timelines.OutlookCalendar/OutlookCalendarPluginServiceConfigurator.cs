using ManicTime;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.OutlookCalendar;

public class OutlookCalendarPluginServiceConfigurator : IServiceConfigurator
{
    /// <summary>
    /// Registers the day view loader and activity fetcher as single shared instances; the wizard
    /// view model is transient, a fresh one for each add-timeline dialog.
    /// </summary>
    public void ConfigureServices(IServiceCollection services)
    {
        services.AddSingleton<OutlookCalendarDayViewLoader>();
        services.AddSingleton<OutlookCalendarActivityFetcher>();
        services.AddTransient<Wizard.AddOutlookCalendarSourceTimelineViewModel>();
    }
}

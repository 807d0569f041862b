/*
 * Registers the plugin's services with the dependency container. Everything is a singleton, so one
 * instance is shared app-wide, except the add-timeline wizard view model. That one is transient,
 * giving a fresh instance for each request.
 */
using ManicTime.Office365Calendar;
using Microsoft.Extensions.DependencyInjection;
using ManicTime;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class ExchangeCalendarPluginServiceConfigurator : IServiceConfigurator
{
    public void ConfigureServices(IServiceCollection services)
    {
        services.AddSingleton<Office365Authentication>();
        services.AddSingleton<Office365Credentials>();
        services.AddSingleton<ExchangeCalendarDayViewLoader>();
        services.AddSingleton<Office365CalendarService>();
        services.AddSingleton<ExchangeCalendarActivityFetcher>();
        services.AddSingleton<DataAccessApi>();
        services.AddTransient<Wizard.AddExchangeCalendarSourceTimelineViewModel>();
    }
}

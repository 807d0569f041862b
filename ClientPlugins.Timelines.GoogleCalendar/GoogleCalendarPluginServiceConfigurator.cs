/*
 * Registers the Google Calendar plugin's services with the dependency-injection container,
 * building the calendar service by hand from the plugin's content directory.
 */
using Oblatix.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarPluginServiceConfigurator : IServiceConfigurator
{
	private readonly PluginContext pluginContext;

	public GoogleCalendarPluginServiceConfigurator(PluginContext pluginContext)
	{
		this.pluginContext = pluginContext;
	}

	public void ConfigureServices(IServiceCollection services)
	{
		// Built here with a path argument the container cannot supply, so every consumer shares
		// this one instance.
		services.AddSingleton(new GoogleCalendarService(this.pluginContext.ContentDir));
		// The container constructs each of these on first request and reuses it afterwards.
		services.AddSingleton<GoogleCalendarActivityFetcher>();
		services.AddSingleton<GoogleCalendarDayViewLoader>();
		services.AddSingleton<GoogleCalendarImporter>();
		// The wizard view model is transient, a fresh one for each add-timeline dialog.
		services.AddTransient<Wizard.AddGoogleCalendarTimelineViewModel>();
	}
}

/*
 * Wires Google Calendar into the host at construction: it registers a timeline type that allows
 * several instances, factories for its timelines and their entities, and a source type with its
 * activity fetcher, day-view loader and add-timeline wizard factory. Both registries are keyed by
 * the same string, and the fetcher, loader and wizard factory it takes are services the
 * configurator registers.
 */
using Oblatix.ManicTime.Shared.Plugins;
using System;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Oblatix.ManicTime.Client;
using Oblatix.ManicTime.Common;
using Oblatix.ManicTime.Plugins.Activities;
using Oblatix.ManicTime.Plugins.Timelines;
using Oblatix.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace ClientPlugins.Timelines.GoogleCalendar;

[Plugin]
public class GoogleCalendarPlugin
{
	public const string SourceTypeName = "ManicTime/GoogleCalendar";
	/// <summary>
	/// Same string as SourceTypeName.
	/// </summary>
	public const string TimelineTypeName = "ManicTime/GoogleCalendar";

	private const string NameTranslationKey = "ManicTime.Plugin.GoogleCalendar.Name";

	/// <summary>
	/// Registers the timeline type, its factories and the source-type handlers, as the Exchange
	/// calendar plugin does.
	/// </summary>
	public GoogleCalendarPlugin(ITranslator translator, ITimelineTypeRegistry timelineTypeRegistry, ISourceTypeRegistry sourceTypeRegistry, PluginContext pluginContext, GoogleCalendarDayViewLoader loader, Func<AddGoogleCalendarTimelineViewModel> createAddGoogleCalendarTimelineViewModel, GoogleCalendarActivityFetcher googleCalendarActivityFetcher)
	{
		// The name is passed as a lambda, so the translation is looked up each time the name is
		// requested rather than fixed once at startup.
		var timelineType = new TimelineType(pluginContext.Spec, TimelineTypeName, () => translator.GetTranslation(NameTranslationKey))
			.WithAllowMultipleInstances();

		timelineTypeRegistry.RegisterTimeline(timelineType);

		// Each created timeline gets the shared type, and its display name falls back to that
		// type's default name.
		timelineTypeRegistry.RegisterTimelineFactory<GoogleCalendarTimeline>(TimelineTypeName, () => new GoogleCalendarTimeline(timelineType, TimelineTypeName, "ManicTime/Google Calendar", timeline => timeline.TimelineType.GetDefaultDisplayName()));

		timelineTypeRegistry.RegisterTimelineEntityFactory(TimelineTypeName, () => new SingleGroupActivity());

		sourceTypeRegistry.RegisterSourceType(
			new SourceType(SourceTypeName, () => translator.GetTranslation(NameTranslationKey))
				.WithHelpTopic(WebTopics.HelpAddGoogleTimeline)
				.WithIcon32Path("ClientPlugins/GoogleCalendar/GoogleCalendar.ico")
				.WithGetDescription(() => translator.GetTranslation(NameTranslationKey)));

		// The fetcher, loader and wizard factory all use SourceTypeName, the key registered just
		// above.
		sourceTypeRegistry.RegisterActivityFetcher(SourceTypeName, googleCalendarActivityFetcher);
		sourceTypeRegistry.RegisterDayViewLoader(SourceTypeName, loader);
		sourceTypeRegistry.RegisterAddTimelineViewModelFactory(SourceTypeName, createAddGoogleCalendarTimelineViewModel);
	}
}

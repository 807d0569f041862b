/*
 * The constructor registers the whole plugin with the host. It adds a timeline type that allows
 * several instances, a factory for ExchangeCalendarTimeline and an entity factory producing
 * SingleGroupActivity. It also registers a source type with help topic, icon and description. It
 * then binds the activity fetcher, day-view loader and add-timeline view model factory to the
 * source type name.
 */
using Oblatix.ManicTime.Client;
using Oblatix.ManicTime.Client.Views;
using Oblatix.ManicTime.Client.Views.DayView;
using Oblatix.ManicTime.Common;
using Oblatix.ManicTime.Plugins;
using Oblatix.ManicTime.Plugins.Activities;
using Oblatix.ManicTime.Plugins.Timelines;
using Oblatix.ManicTime.Shared.Plugins;
using Oblatix.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using System;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;

namespace ClientPlugins.Timelines.ExchangeCalendar;

[Plugin]
public class ExchangeCalendarPlugin
{
    /// <summary>
    /// Resource key looked up through the translator each time the timeline type's name delegate
    /// runs, not once at construction.
    /// </summary>
    private const string pluginNameResourceKey = "CyveTor.Plugin.ExchangeCalendar.Name";

    public ExchangeCalendarPlugin(ITranslator translator, ITimelineTypeRegistry timelineTypeRegistry, ISourceTypeRegistry sourceTypeRegistry, PluginContext pluginContext, ExchangeCalendarDayViewLoader loader, Func<AddExchangeCalendarSourceTimelineViewModel> createAddExchangeCalendarSourceTimelineViewModel, ExchangeCalendarActivityFetcher exchangeCalendarActivityFetcher)
    {
        var timelineType = new TimelineType(pluginContext.Spec, ExchangeCalendarLoaderPluginConstants.TimelineTypeName, () => translator.GetTranslation(pluginNameResourceKey))
            .WithAllowMultipleInstances();

        timelineTypeRegistry.RegisterTimeline(timelineType);

        // Every created timeline gets its default display name from its timeline type. The generic
        // type name is a fixed string, not the translated name.
        timelineTypeRegistry.RegisterTimelineFactory<ExchangeCalendarTimeline>(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, () => new ExchangeCalendarTimeline(timelineType, ExchangeCalendarLoaderPluginConstants.TimelineTypeName, "CyveTor/Exchange Calendar", timeline => timeline.TimelineType.GetDefaultDisplayName()));

        // Entities on this timeline are created as SingleGroupActivity, which fits the importer
        // putting all activities into one group.
        timelineTypeRegistry.RegisterTimelineEntityFactory(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, () => new SingleGroupActivity());

        // The same translation key serves as both the source type's name and its description.
        sourceTypeRegistry.RegisterSourceType(
            new SourceType(ExchangeCalendarLoaderPluginConstants.SourceTypeName, () => translator.GetTranslation("CyveTor.Plugin.ExchangeCalendar.CalendarItemDescription"))
                .WithHelpTopic(WebTopics.HelpAddExchangeTimeline)
                .WithIcon32Path("ClientPlugins/ExchangeCalendarImported/ExchangeCalendar.ico")
                .WithGetDescription(() => translator.GetTranslation("CyveTor.Plugin.ExchangeCalendar.CalendarItemDescription")));

        sourceTypeRegistry.RegisterActivityFetcher(ExchangeCalendarLoaderPluginConstants.SourceTypeName, exchangeCalendarActivityFetcher);
        sourceTypeRegistry.RegisterDayViewLoader(ExchangeCalendarLoaderPluginConstants.SourceTypeName, loader);
        // The factory delegate is passed as is, so each call produces a view model from the
        // injected factory.
        sourceTypeRegistry.RegisterAddTimelineViewModelFactory(ExchangeCalendarLoaderPluginConstants.SourceTypeName, createAddExchangeCalendarSourceTimelineViewModel);
    }
}

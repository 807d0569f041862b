/*
 * Wires the Outlook calendar timeline into the host. The constructor receives its dependencies by
 * injection and registers a timeline type, a factory for OutlookCalendarTimeline and one for
 * SingleGroupActivity entries. It then registers a source type with help, icon and description.
 * The activity fetcher, day view loader and add-timeline view model factory are keyed by
 * SourceTypeName, so the host finds them through that string. One translated name resource labels
 * the timeline type, the source type and its description.
 */
using ClientPlugins.Timelines.OutlookCalendar;
using Oblatix.ManicTime.Plugins;
using Oblatix.ManicTime.Plugins.Timelines;
using Oblatix.ManicTime.Shared.Plugins;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.Concurrent;
using System;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Oblatix.ManicTime.Client;
using Oblatix.ManicTime.Common;
using Oblatix.ManicTime.Plugins.Activities;
using Oblatix.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace ClientPlugins.Timelines.OutlookCalendar;

[Plugin]
public class OutlookCalendarPlugin
{
    /// <summary>
    /// Resource key for the plugin's display name.
    /// </summary>
    private const string NameKey = "ManicTime.Plugin.OutlookCalendar.Name";

    /// <summary>
    /// Source and timeline share one type name, which also prefixes this timeline's stored property
    /// keys.
    /// </summary>
    public const string SourceTypeName = "ManicTime/OutlookCalendar";
    public const string TimelineTypeName = "ManicTime/OutlookCalendar";

    /// <summary>
    /// Registers the timeline type, its factories and the source-type handlers, as the Exchange
    /// calendar plugin does.
    /// </summary>
    public OutlookCalendarPlugin(ITranslator translator, ITimelineTypeRegistry timelineTypeRegistry, ISourceTypeRegistry sourceTypeRegistry, PluginContext pluginContext, OutlookCalendarDayViewLoader loader, Func<AddOutlookCalendarSourceTimelineViewModel> createAddOutlookCalendarSourceTimelineViewModel, OutlookCalendarActivityFetcher outlookCalendarActivityFetcher)
    {
        // WithAllowMultipleInstances lets a user add several Outlook calendar timelines, and this
        // same timelineType object is captured by the timeline factory below.
        var timelineType = new TimelineType(pluginContext.Spec, TimelineTypeName, () => translator.GetTranslation(NameKey))
            .WithAllowMultipleInstances();

        timelineTypeRegistry.RegisterTimeline(timelineType);

        // Each new timeline gets the generic type name "ManicTime/Outlook Calendar" and takes its
        // default display name from its timeline type's translated name.
        timelineTypeRegistry.RegisterTimelineFactory<OutlookCalendarTimeline>(TimelineTypeName, () => new OutlookCalendarTimeline(timelineType, TimelineTypeName, "ManicTime/Outlook Calendar", timeline => timeline.TimelineType.GetDefaultDisplayName()));

        // Entities of this timeline are created as SingleGroupActivity instances.
        timelineTypeRegistry.RegisterTimelineEntityFactory(TimelineTypeName, () => new SingleGroupActivity());

        sourceTypeRegistry.RegisterSourceType(
            new SourceType(SourceTypeName, () => translator.GetTranslation(NameKey))
                .WithHelpTopic(WebTopics.HelpAddOutlookTimeline)
                .WithIcon32Path("ClientPlugins/OutlookCalendar/OutlookCalendar.ico")
                .WithGetDescription(() => translator.GetTranslation(NameKey)));

        sourceTypeRegistry.RegisterActivityFetcher(SourceTypeName, outlookCalendarActivityFetcher);
        sourceTypeRegistry.RegisterDayViewLoader(SourceTypeName, loader);
        sourceTypeRegistry.RegisterAddTimelineViewModelFactory(SourceTypeName, createAddOutlookCalendarSourceTimelineViewModel);
    }
}

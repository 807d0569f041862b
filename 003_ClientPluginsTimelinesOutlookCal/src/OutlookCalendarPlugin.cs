using ClientPlugins.Timelines.OutlookCalendar;
using Oblatix.ManicTime.Plugins;
using Oblatix.ManicTime.Plugins.Timelines;
using Oblatix.ManicTime.Shared.Plugins;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.Concurrent;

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
}

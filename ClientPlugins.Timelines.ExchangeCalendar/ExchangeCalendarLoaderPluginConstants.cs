/*
 * Type names under which the plugin registers its source and its timeline; the two strings are
 * identical.
 */
namespace ClientPlugins.Timelines.ExchangeCalendar;

public class ExchangeCalendarLoaderPluginConstants
{
    public const string SourceTypeName = "CyveTor/ExchangeCalendar";
    public const string TimelineTypeName = "CyveTor/ExchangeCalendar";
}

using Oblatix.ManicTime.Shared.Plugins;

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
}

/*
 * A timeline whose typed properties read and write entries of the inherited Properties dictionary
 * by string key, with GetPropertyValueOrDefault supplying a value when a key is absent. The
 * importer reads the stored user name and password straight from Properties under keys not wrapped
 * here.
 */
using Oblatix.ManicTime.Plugins;
using Oblatix.ManicTime.Plugins.Timelines;
using Oblatix.ManicTime.Shared.Plugins;
using System;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class ExchangeCalendarTimeline : Timeline
{

    public ExchangeCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName) : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
    {
    }

    public int Color
    {
        get => GetPropertyValueOrDefault<int>("Color");
        set => Properties["Color"] = value;
    }

    /// <summary>
    /// A non-null token selects the Office 365 path in ExchangeCalendarImporter.GetEvents, unless
    /// stored credentials are also present.
    /// </summary>
    public string AccessToken
    {
        get => GetPropertyValueOrDefault<string>("AccessToken");
        set => Properties["AccessToken"] = value;
    }

    /// <summary>
    /// The token cache is kept as an int array. SerializedTokenCacheFormat stores its format as a
    /// separate string.
    /// </summary>
    public int[] SerializedTokenCache
    {
        get => GetPropertyValueOrDefault<int[]>("SerializedTokenCache");
        set => Properties["SerializedTokenCache"] = value;
    }

    /// <summary>
    /// Kept as a string, not a DateTime, so any parsing is left to the code that reads it.
    /// </summary>
    public string ValidUntilUtc
    {
        get => GetPropertyValueOrDefault<string>("ValidUntilUtc");
        set => Properties["ValidUntilUtc"] = value;
    }

    public string SerializedTokenCacheFormat
    {
        get => GetPropertyValueOrDefault<string>("SerializedTokenCacheFormat");
        set => Properties["SerializedTokenCacheFormat"] = value;
    }

    public string ExchangeCalendarId
    {
        get => GetPropertyValueOrDefault<string>("ExchangeCalendarId");
        set => Properties["ExchangeCalendarId"] = value;
    }
}

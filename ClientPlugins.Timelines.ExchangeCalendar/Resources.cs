namespace ClientPlugins.Timelines.ExchangeCalendar
{
    /// <summary>
    /// Translation keys of the part's texts.
    /// </summary>
    public static class Resources
    {
        public const string AddExchangeFeedTitle = "CyveTor.Plugin.ExchangeCalendar.AddExchangeFeedTitle";
        public const string ExchangeCalendarTimeline = "CyveTor.Plugin.ExchangeCalendar.ExchangeCalendarTimeline";
    }
}

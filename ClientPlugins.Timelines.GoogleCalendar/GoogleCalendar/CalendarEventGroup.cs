namespace ManicTime.GoogleCalendar
{
    /// <summary>
    /// One calendar's events: the calendar id, its title and its colour (ARGB).
    /// </summary>
    public class CalendarEventGroup
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public int Color { get; set; }
        public CalendarEvent[] CalendarEvents { get; set; }
    }
}

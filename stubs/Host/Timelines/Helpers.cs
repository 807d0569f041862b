// Stand-in for the host application's helpers that the timeline parts call: day numbers and the
// day start shift, colours, descriptions, background work and dates.
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.DayStartShifting
{
    /// <summary>
    /// A day number counts days from DateTime.MinValue; a day starts at midnight plus the day start
    /// shift (setting "DayStartShift", e.g. "04:00").
    /// </summary>
    public static class DayStartShiftExtensions
    {
        public static TimeSpan GetDayStartShift(this IGlobalAppSettingsSnapshot snapshot) =>
            snapshot.Get<TimeSpan?>("DayStartShift") ?? TimeSpan.Zero;

        public static int ToDayNumber(this DateTime date) => (int)(date.Date.Ticks / TimeSpan.TicksPerDay);

        /// <summary>When the day of the number starts.</summary>
        public static DateTime AsStartDateTime(this int dayNumber, TimeSpan dayStartShift) =>
            new DateTime(dayNumber * TimeSpan.TicksPerDay, DateTimeKind.Local) + dayStartShift;

        /// <summary>When the (shifted) day that holds the time starts.</summary>
        public static DateTime AsStartDate(this DateTime time, TimeSpan dayStartShift) =>
            (time - dayStartShift).Date + dayStartShift;

        /// <summary>The shifted time back on the plain clock: a day's start becomes its midnight.</summary>
        public static DateTime GetShiftedTime(this DateTime time, TimeSpan dayStartShift) => time - dayStartShift;
    }
}

namespace Oblatix.ManicTime.Shared.Reporting.ActivityReport
{
    public static class ActivityReportActivityDisplayExtensions
    {
        public static string GetPluginDetailsDescription(this string displayName, string description) =>
            string.IsNullOrEmpty(description) ? displayName : displayName + Environment.NewLine + description;

        public static string GetPluginTooltipDescription(this string displayName, string description) =>
            string.IsNullOrEmpty(description) ? displayName : displayName + Environment.NewLine + description;
    }
}

namespace Oblatix.ManicTime.Shared.Helpers
{
    public static class ColorHelper
    {
        /// <summary>An opaque colour as an ARGB int.</summary>
        public static int RgbValuesToColor(int r, int g, int b) => unchecked((int)0xFF000000) | (r << 16) | (g << 8) | b;
    }

    public static class RandomColorGenerator
    {
        /// <summary>A colour picked from the text, so the same text always gets the same colour.</summary>
        public static int GetRandomColor(string text)
        {
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(text ?? ""));
            return ColorHelper.RgbValuesToColor(64 + hash[0] % 160, 64 + hash[1] % 160, 64 + hash[2] % 160);
        }
    }

    public static class ThreadHelper
    {
        public static void QueueUserWorkItem(Action work) => ThreadPool.QueueUserWorkItem(_ => work());
    }

    public static class DateTimeHelper
    {
        /// <summary>A time read from another program, as a local time.</summary>
        public static DateTime FromUnshiftedDateTime(DateTime time) => DateTime.SpecifyKind(time, DateTimeKind.Local);
    }

    public static class SharedDateTimeHelper
    {
        public static string FormatIso8601(DateTimeOffset time) => time.ToString("o", CultureInfo.InvariantCulture);
    }
}

namespace Oblatix.ManicTime.Shared
{
    public static class Clock
    {
        public static Func<DateTime> Now = () => DateTime.Now;
    }
}

namespace Oblatix.ManicTime.Common
{
    public interface ITranslator
    {
        string GetTranslation(string key);
    }

    /// <summary>No translations here: a key stands for its text.</summary>
    public class Translator : ITranslator
    {
        public string GetTranslation(string key) => key;
    }

    public static class WebTopics
    {
        public const string HelpAddExchangeTimeline = "help/add-exchange-timeline";
        public const string HelpAddGoogleTimeline = "help/add-google-timeline";
        public const string HelpAddOutlookTimeline = "help/add-outlook-timeline";
    }
}

namespace Oblatix.ManicTime.Common.Localization
{
    public class Translation
    {
        public static Translation Current { get; } = new();

        public string this[string key] => new Translator().GetTranslation(key);
    }

    public static class Translations
    {
        public static class Timelines
        {
            public const string OutlookCalendarSourceDefaultTitle = "Timelines.OutlookCalendarSourceDefaultTitle";
        }
    }
}

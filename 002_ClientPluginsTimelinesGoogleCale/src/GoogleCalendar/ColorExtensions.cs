using System;
using System.Globalization;

namespace ManicTime.GoogleCalendar
{
    public static class ColorExtensions
    {
        /// <summary>
        /// A colour written "#RRGGBB" or "#AARRGGBB" as an ARGB int; without an alpha byte the
        /// alpha is 0.
        /// </summary>
        public static int ToArgb(this string color)
        {
            return unchecked((int)uint.Parse(color.TrimStart('#'), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
        }
    }
}

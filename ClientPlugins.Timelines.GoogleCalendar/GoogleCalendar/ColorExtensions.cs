using System;
using System.Globalization;

namespace ManicTime.GoogleCalendar
{
    public static class ColorExtensions
    {
        /// <summary>
        /// A colour written "#RRGGBB" or "#AARRGGBB" as an ARGB int; without an alpha byte it is
        /// opaque.
        /// </summary>
        public static int ToArgb(this string color)
        {
            var hex = color.TrimStart('#');
            var value = uint.Parse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return unchecked((int)(hex.Length <= 6 ? 0xFF000000 | value : value));
        }
    }
}

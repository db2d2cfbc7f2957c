using System;
using System.Globalization;

namespace WeighbridgeModule
{
    /// <summary>
    /// Helpers shared across the module.
    /// </summary>
    public static class Shared
    {
        /// <summary>
        /// The time as local time: UTC is converted, unspecified is taken as local; null stays null.
        /// </summary>
        public static DateTime? EnsureLocalTime(DateTime? time)
        {
            if (time == null)
            {
                return null;
            }
            var t = time.Value;
            if (t.Kind == DateTimeKind.Utc)
            {
                return t.ToLocalTime();
            }
            return DateTime.SpecifyKind(t, DateTimeKind.Local);
        }

        /// <summary>
        /// A date or date-time read from text, else null.
        /// </summary>
        public static DateTime? ParseDateString(string text)
        {
            DateTime result;
            if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out result))
            {
                return result;
            }
            return null;
        }
    }
}

/*
 * Formats a DateTime as sortable timestamp text followed by one space.
 */
using System;

namespace Seltanex.Updater
{
    internal static class ExtensionMethods
    {
        internal static string ToStringFormatted(this DateTime value)
        {
            // The "s" pattern gives year-month-day, then T, then 24-hour time to the second, with
            // no fractions.
            return (value.ToString("s") + " ");
        }
    }
}

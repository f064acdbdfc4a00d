/*
 * Formats dates for the fiscal protocol.
 */
using System;
using System.Globalization;

namespace Brarovo.Front.Api.EfstaEs.Extensions
{
    internal static class DateTimeExtensions
    {
        internal static string ToSortableString(this DateTime dateTime)
        {
            // The "s" pattern gives yyyy-MM-ddTHH:mm:ss, independent of culture.
            return dateTime.ToString("s", CultureInfo.InvariantCulture);
        }

        internal static string ToCustomString(this DateTime dateTime)
        {
            // Uses the current culture, unlike ToSortableString.
            return dateTime.ToString("dd-MM-yyyy HH:mm:ss");
        }
    }
}

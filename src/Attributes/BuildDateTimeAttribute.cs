/*
 * Assembly-level attribute holding a build date string, parsed on demand as day.month.year using
 * the ru-RU culture.
 */
using System;
using System.Globalization;

namespace Brarovo.Front.Api.EfstaEs.Attributes
{
    [AttributeUsage(
        AttributeTargets.Assembly,
        Inherited = false,
        AllowMultiple = false)
    ]
    internal sealed class BuildDateTimeAttribute : Attribute
    {
        private readonly string _date;

        public BuildDateTimeAttribute(string buildDateTime)
        {
            _date = buildDateTime;
        }

        /// <summary>
        /// Parsed on every read, so a malformed string throws FormatException here and not when the
        /// attribute is constructed.
        /// </summary>
        public DateTime BuildDateTime => DateTime.ParseExact(_date, "dd.MM.yyyy", new CultureInfo("ru-Ru"));
    }
}

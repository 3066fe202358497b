/*
 * Converts DateTime values to Unix epoch seconds.
 */
using System;

namespace LordeVan.Utilities.General
{
    public static class DateTimeUtility
    {
        /// <summary>Whole seconds since 1970-01-01 UTC.</summary>
        public static long ToUnixTime(DateTime dateTime)
        {
            // The cast truncates toward zero: 1.9 seconds gives 1, and −1.9 gives −1.
            return (long)(dateTime.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }
    }
}

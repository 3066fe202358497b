using System;

namespace LordeVan.Utilities.General
{
    public static class EnumUtility
    {
        /// <summary>
        /// Parses a name, a number or a comma list of flag names ("FTP, FILESYSTEM"), ignoring case.
        /// </summary>
        public static T Parse<T>(string value) where T : struct
        {
            return (T)Enum.Parse(typeof(T), value, true);
        }
    }
}

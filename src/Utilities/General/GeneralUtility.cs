using System;

namespace LordeVan.Utilities.General
{
    public static class GeneralUtility
    {
        /// <summary>
        /// true/yes/y/on/1 give true and false/no/n/off/0 or blank give false (any case); any
        /// other text throws when blnThrowErrors is set, else gives false.
        /// </summary>
        public static bool ParseStringToBool(string value, bool blnThrowErrors)
        {
            switch ((value ?? "").Trim().ToLowerInvariant())
            {
                case "true": case "yes": case "y": case "on": case "1":
                    return true;
                case "false": case "no": case "n": case "off": case "0": case "":
                    return false;
            }
            if (blnThrowErrors)
            {
                throw new FormatException("Not a boolean value: " + value);
            }
            return false;
        }
    }
}

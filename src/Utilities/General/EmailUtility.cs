using System.Text.RegularExpressions;

namespace LordeVan.Utilities.General
{
    public static class EmailUtility
    {
        /// <summary>
        /// A phone number for SMS: optional leading +, then 10 to 15 digits, nothing else.
        /// </summary>
        public static bool IsValidPhone(string phone)
        {
            return phone != null && Regex.IsMatch(phone, @"^\+?\d{10,15}$");
        }
    }
}

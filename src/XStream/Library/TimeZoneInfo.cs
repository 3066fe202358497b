/*
 * Carries the time zone name and integer offset looked up by postal code.
 */
namespace LordeVan.XStream.Library
{
    public class TimeZoneInfo
    {
        public int timezoneoffset {get;set;}
        public string timezoneName { get; set; }
    }
}

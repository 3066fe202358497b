/*
 * Plain data holder for one required driver input: its label, types, value, validation regex and
 * update details.
 */
namespace LordeVan.XStream.Library.Internal
{
    public class RequiredDriverInput
    {
        public string label { get; set; }
        public string eventType { get; set; }
        public string fieldType { get; set; }
        public string value { get; set; }
        public string regex { get; set; }
        public string updatedBy { get; set; }
        public string updatedWhen { get; set; }
    }
}

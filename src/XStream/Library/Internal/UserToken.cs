namespace LordeVan.XStream.Library.Internal
{
    /// <summary>
    /// Model carrying a user, its token and a version.
    /// </summary>
    public class UserToken
    {
        /// <summary>
        /// Plain property bag with no validation, so any of user, token or version may be null.
        /// </summary>
        public string user { get; set; }
        public string token { get; set; }
        public string version { get; set; }

    }
}

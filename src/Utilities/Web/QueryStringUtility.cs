using System;

namespace LordeVan.Utilities.Web
{
    public static class QueryStringUtility
    {
        /// <summary>The path and query of an absolute URL ("/a/b?c=1"); a relative one as given.</summary>
        public static string GetUrlWithoutProtocolAndDomain(string url)
        {
            return Uri.TryCreate(url, UriKind.Absolute, out Uri uri) ? uri.PathAndQuery : url;
        }
    }
}

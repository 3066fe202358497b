/*
 * A WebClient that sets a 2000 ms timeout on every request it creates before returning it.
 */
using System;
using System.Net;

namespace LordeVan.XStream.Library.Tools {
	public class MyWebClient : WebClient {
		protected override WebRequest GetWebRequest(Uri uri) {
			WebRequest w = base.GetWebRequest(uri);
			w.Timeout = 2000; // time in milliseconds
			return w;
		}
	}
}

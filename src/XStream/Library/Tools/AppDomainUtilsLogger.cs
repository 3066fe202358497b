
/*
 * Passes each message to a shared static notLog4Net instance through its Info method, with null as
 * the second argument.
 */
namespace LordeVan.XStream.Library.Tools {
	public class AppDomainUtilsLogger {
		private static readonly notLog4Net _log = new notLog4Net(typeof(AppDomainUtilsLogger));

		public void logData(string message) {
			_log.Info(message, null);
		}
	}
}

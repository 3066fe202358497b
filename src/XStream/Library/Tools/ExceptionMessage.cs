/*
 * Data holder for an error report: string fields for the subject, message, error, inner exception,
 * stack trace, thread name, OS version and user domain, plus an int hour offset.
 */
using System;

namespace LordeVan.XStream.Library.Tools {
	/// <summary>
	/// Exception message body
	/// </summary>
	public class ExceptionMessage {
		public string CXTID { get; set; }

		public string Subject { get; set; }

		public string Version { get; set; }

		public string ThreadName { get; set; }

		public string OSVersion { get; set; }

		public int OffsetHours { get; set; }

		public string Message { get; set; }

		public string Error { get; set; }

		public string InnerException { get; set; }

		public string StackTrace { get; set; }

		public string UserDomainName { get; set; }
	}
}

/*
 * Exception type derived from ApplicationException, with constructors that pass a message and an
 * optional inner exception to the base class.
 */
using System;

namespace LordeVan.XStream.Library
{
	public class RemoteFileUnavailable :  System.ApplicationException
	{
		public RemoteFileUnavailable()
		{
		}

        public RemoteFileUnavailable(string message) : base(message)
        {
        }

        public RemoteFileUnavailable(string message, System.Exception innerException) : base(message, innerException)
        {
        }
	}
}

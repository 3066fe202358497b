using System;

namespace LordeVan.XStream.Library.Internal
{
    /// <summary>
    /// Runs the status alert job for one instance; the SMS URL and timeout are kept and handed to
    /// the processor on each run.
    /// </summary>
    public class StatusAlertProvider : InternalProvider
    {
        private static readonly notLog4Net _log = new notLog4Net(typeof(StatusAlertProvider));

        private string _profileSettings = string.Empty;
        private string _SMSnotificationsURL = string.Empty;
        /// <summary>
        /// Used only until the constructor runs, which always replaces it with the caller's value.
        /// </summary>
        private int _SMSnotificationsURLtimeout = 10000;

        /// <summary>
        /// Creates the provider for the status alerts
        /// </summary>
        /// <param name="profileSettings">The profile settings passed to the processor.</param>
        /// <param name="sMSnotificationsURL">The SMS notifications URL.</param>
        /// <param name="sMSnotificationsURLtimeout">The timeout for the SMS notifications URL.</param>
        public StatusAlertProvider(string profileSettings, string sMSnotificationsURL, int sMSnotificationsURLtimeout)
        {
            _profileSettings = profileSettings;
            _SMSnotificationsURL = sMSnotificationsURL;
            _SMSnotificationsURLtimeout = sMSnotificationsURLtimeout;
        }

        /// <summary>
        /// Processes the status alerts.
        /// </summary>
        /// <param name="parameters">System will pass a string in via this parameter to know what instance to run.</param>
        public void Process(object[] parameters)
        {
            // Every failure, including a bad or missing instance parameter, is logged here and not
            // passed to the caller.
            try
            {
                // The access of the instance
                CxtbllAccess.Instance = (string)parameters[0];

                // The inner try exists so the NDC push is always popped, even when processing
                // throws.
                try
                {
                    // Put the instance id in the log4net NDC
                    log4net.NDC.Push(CxtbllAccess.Instance);

                    // Process
                    var processor = new StatusAlertProcessor( _profileSettings,  _SMSnotificationsURL,  _SMSnotificationsURLtimeout);
                    processor.Process();
                }

                catch
                {
                    // Rethrows unchanged so the outer handler logs it after the finally has popped
                    // the NDC.
                    throw;
                }
                finally
                {
                    // Clear the NDC value
                    log4net.NDC.Pop();
                }
            }
            catch (Exception e)
            {
                _log.Error("There was a problem with the StatusAlertProvider class.", e);
            }
        }

    }
}

/*
 * Wraps System.Diagnostics.Trace with level filtering from a TraceSwitch named cxtSwitch. Each
 * single-argument overload forwards to its two-argument form with a null module, and
 * FormatModuleText turns a non-empty module into a prefix. Error, Warning, Info and Verbose write
 * only when the switch enables their level, while WriteLine writes regardless of the switch.
 */
using System;
using System.Diagnostics;

namespace LordeVan.XStream.Library
{
    public static class Logger
    {
        /// <summary>
        /// This single static switch governs every level check in the class.
        /// </summary>
        private static TraceSwitch tsSwitch = new TraceSwitch("cxtSwitch", "Switch from config file");

        private static string CurrentTraceLevel
        {
            get { return tsSwitch.Level.ToString(); }
        }

        public static void Error(string message)
        {
            Error(message, null);
        }

        public static void Error(Exception ex)
        {
            Error(ex, null);
        }

        // Write error message out to appropriate streams 
        public static void Error(string message, string module)
        {
            if (tsSwitch.TraceError)
            {
                Trace.TraceError(FormatModuleText(module) + message);
            }
        }

        public static void Error(Exception ex, string module)
        {
            if (tsSwitch.TraceError)
            {
                // Formatting the exception object writes its full ToString text, including type,
                // message and stack trace, after a CRLF.
                Trace.TraceError(string.Format("{0}Exception:\r\n{1}", FormatModuleText(module), ex));
            }
        }

        public static void Warning(string message)
        {
            Warning(message, null);
        }

        public static void Warning(string message, string module)
        {
            if (tsSwitch.TraceWarning)
            {
                Trace.TraceWarning(FormatModuleText(module) + message);
            }
        }

        public static void Info(string message)
        {
            Info(message, null);
        }

        public static void Info(string message, string module)
        {
            if (tsSwitch.TraceInfo)
            {
                Trace.TraceInformation(FormatModuleText(module) + message);
            }
        }

        public static void Verbose(string message)
        {
            Verbose(message, null);
        }

        public static void Verbose(string message, string module)
        {
            if (tsSwitch.TraceVerbose)
            {
                // Verbose output goes through TraceInformation, so listeners receive it as an
                // information event even though it is gated by the verbose level.
                Trace.TraceInformation(FormatModuleText(module) + message);
            }
        }

        public static void WriteLine(string message)
        {
            WriteLine(message, null);
        }


        public static void WriteLine(string message, string module)
        {
            // The switch is not consulted here, so this writes to every attached trace listener.
            Trace.WriteLine(FormatModuleText(module) + message);
        }

        private static string FormatModuleText(string strModule)
        {
            // A null or empty module gives no prefix; for example, "Ftp" becomes "Ftp " before the
            // message.
            if (String.IsNullOrEmpty(strModule))
                return "";

            return strModule + " ";
        }
    }
}

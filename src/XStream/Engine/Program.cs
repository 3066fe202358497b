/*
 * Starts the XStream engine as a console process. It reads the configuration, wires SIGTERM and
 * SIGINT to a stop event, and blocks in XStreamEngine.Run until that event is set. The exit code
 * is 0 after a normal stop and 1 when the configuration cannot be read or the engine throws.
 */
using System;
using System.Configuration;
using System.Threading;
using LordeVan.XStream.Library;
using LordeVan.XStream.Library.Tools;
using Mono.Unix;
using Mono.Unix.Native;

namespace LordeVan.XStream.Engine
{
    /// <summary>
    /// XStream.exe: reads XStream.exe.config, starts the engine and runs it until Ctrl+C or
    /// SIGTERM.
    /// </summary>
    public static class Program
    {
        private static readonly notLog4Net _log = new notLog4Net(typeof(Program));

        public static int Main(string[] args)
        {
            // Setting the current directory to the executable's folder makes relative paths
            // resolve there.
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            log4net.Config.XmlConfigurator.Configure();

            var settings = new XStreamAppConfigSettings();
            if (!settings.Deserialize(ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None)))
            {
                _log.Fatal("XStream.exe.config could not be read.");
                return 1;
            }

            var stop = new ManualResetEvent(false);
            // A background thread waits for either signal and then sets the stop event. Because it
            // is a background thread, it does not keep the process alive.
            var signals = new[] { new UnixSignal(Signum.SIGTERM), new UnixSignal(Signum.SIGINT) };
            new Thread(() => { UnixSignal.WaitAny(signals); stop.Set(); }) { IsBackground = true, Name = "Signals" }.Start();

            try
            {
                // Run blocks until the stop event is set and the worker threads have been joined.
                new XStreamEngine(settings).Run(stop);
                return 0;
            }
            catch (Exception ex)
            {
                _log.Fatal("XStream stopped on an error.", ex);
                return 1;
            }
        }
    }
}

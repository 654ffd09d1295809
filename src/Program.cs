/*
 * Reads the options and signal file names from the command line, loads the signal files, starts an
 * RrHubController on the chosen TCP port, and then blocks until SIGINT or SIGTERM before shutting
 * it down. If Startup throws, its message goes to standard error and Main returns 1.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace ObvaRo.BrimeFen
{
    /// <summary>
    /// BrimeFen [--port N] [--config FILE] SIGNALFILE...: loads the signal files, starts the hub
    /// and runs until Ctrl+C or SIGTERM.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var port = 40000;
            string configFile = null;
            var signalFiles = new List<string>();
            for (var i = 0; i < args.Length; i++)
            {
                // Anything else counts as a signal file, including a final --port or --config with
                // no value after it; a non-numeric port makes int.Parse throw before the try below
                // is reached.
                if (args[i] == "--port" && i + 1 < args.Length)
                    port = int.Parse(args[++i]);
                else if (args[i] == "--config" && i + 1 < args.Length)
                    configFile = args[++i];
                else
                    signalFiles.Add(args[i]);
            }

            var signalService = new SignalDbService();
            signalService.InitialLoadSignalsFromFiles(signalFiles.ToArray());
            var controller = new RrHubController
            {
                SignalService = signalService,
                AppInfo = "BrimeFen " + RrHubController.Version,
                SocketPort = port
            };

            try
            {
                controller.Startup(configFile, true);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }

            using var stop = new ManualResetEventSlim();
            Action<PosixSignalContext> onSignal = context =>
            {
                // Cancelling stops the runtime from ending the process, so the wait returns and
                // Shutdown runs.
                context.Cancel = true;
                stop.Set();
            };
            using (PosixSignalRegistration.Create(PosixSignal.SIGINT, onSignal))
            using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, onSignal))
                stop.Wait();

            controller.Shutdown();
            return 0;
        }
    }
}

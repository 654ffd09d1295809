/*
 * Starts a real hub, as Program does, on a free loopback port, with five simulated devices written
 * to a temporary file that OBVARO_DEVICES names and with Console.Out captured so device output can
 * be checked. Send uses a new TCP connection for each command, and Dispose shuts the hub down and
 * puts the console back. Parallel tests are turned off because the variable and the console are
 * shared by the whole process.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObvaRo.BrimeFen.Tests
{
    /// <summary>
    /// A hub started as Program starts it, on a free port, with the devices written below and the
    /// signal samples of stubs/.
    /// </summary>
    public sealed class Hub : IDisposable
    {
        private const string Devices = "ObvaRo3 usb1\nIrNetBoxMK2 box2 127.0.0.2 00:1A:2B:00:00:02\nIrNetBoxMK3 box3 127.0.0.1 00:1A:2B:00:00:03\n"
                                     + "IrNetBoxMK4 box4 127.0.0.4 00:1A:2B:00:00:04\nObvaRoXIp xip 127.0.0.5 00:1A:2B:00:00:05\n";

        private readonly RrHubController controller;
        private readonly StringWriter output = new StringWriter();
        private readonly TextWriter console = Console.Out;
        private readonly int port = FreePort();

        public Hub(string configFile = null)
        {
            var devicesFile = Path.Combine(Path.GetTempPath(), "brimefen-test-devices.txt");
            File.WriteAllText(devicesFile, Devices);
            Environment.SetEnvironmentVariable("OBVARO_DEVICES", devicesFile);
            Console.SetOut(TextWriter.Synchronized(output));

            var signalService = new SignalDbService();
            signalService.InitialLoadSignalsFromFiles(new[] { "signals.xml", "Amp.txt" });
            controller = new RrHubController { SignalService = signalService, AppInfo = "BrimeFen " + RrHubController.Version, SocketPort = port };
            controller.Startup(configFile, true);
        }

        /// <summary>The output lines of the simulated devices, without the log's lines.</summary>
        public string[] Output => Regex.Matches(output.ToString(), @"^\w+: .+ repeats \d+ outputs \[.*\]$", RegexOptions.Multiline).Select(m => m.Value).ToArray();

        /// <summary>Sends one command on a new connection and returns its reply, a block's lines joined by \n.</summary>
        public string Send(string command)
        {
            using var client = new TcpClient { ReceiveTimeout = 20000 };
            // Retries every 100 ms while the hub is not yet accepting; the filter lets the failure
            // of the 51st attempt escape.
            for (var attempt = 0; !client.Connected; attempt++)
            {
                try { client.Connect(IPAddress.Loopback, port); }
                catch (SocketException) when (attempt < 50) { Thread.Sleep(100); }
            }
            var stream = client.GetStream();
            stream.Write(Encoding.UTF8.GetBytes(command + "\n"));
            using var reader = new StreamReader(stream);
            var reply = reader.ReadLine();
            // A lone { opens a block, which is read up to and including its }; a list of A and B
            // comes back as {\nA\nB\n}.
            if (reply == "{")
                for (var line = reply; line != "}"; reply += "\n" + line)
                    line = reader.ReadLine() ?? throw new IOException("The block was not closed.");
            return reply;
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            // Port 0 lets the system choose a free port, which is released again before being
            // returned.
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            controller.Shutdown();
            // The console is restored only after Shutdown, so anything printed during shutdown
            // still goes to the captured writer.
            Console.SetOut(console);
        }
    }
}

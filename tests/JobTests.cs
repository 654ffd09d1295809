/*
 * Exercises the hub end to end. Each test starts a Hub fixture, sends text commands of the form
 * key="value" over a real socket, and compares the replies and, for sends, the lines the simulated
 * devices print. The hub's device list, blacklist, connection states and datasets persist between
 * commands, so later asserts in a test depend on its earlier commands. The first test instead runs
 * Program.Main to check its exit code and error output.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace ObvaRo.BrimeFen.Tests
{
    /// <summary>One test a job of the hub, each through a real socket.</summary>
    public class JobTests
    {
        private const string ListRedRats = "hubquery=\"list redrats\"";
        private const string ListDatasets = "hubquery=\"list datasets\"";

        [Fact]
        public void Start_WithoutUsableSignalFile_PrintsErrorAndFails()
        {
            var error = new StringWriter();
            var stderr = Console.Error;
            Console.SetError(error);
            try
            {
                // signals.dat is the only signal file given, and the hub ignores files of that
                // kind (see SignalFiles_ListAddAndLoad), so Startup throws and Main returns 1.
                Assert.Equal(1, Program.Main(new[] { "--port", Hub.FreePort().ToString(), "signals.dat" }));
            }
            finally
            {
                Console.SetError(stderr);
            }
            Assert.Equal("Signal DB data has not been set.", error.ToString().Trim());
        }

        [Fact]
        public void HubVersion_AnswersNameAndVersion()
        {
            using var hub = new Hub();
            Assert.Equal("BrimeFen " + RrHubController.Version, hub.Send("hubquery=\"hub version\""));
        }

        [Fact]
        public void ListDevices_AllOrIrNetBoxesOnly()
        {
            using var hub = new Hub();
            var all = hub.Send(ListRedRats);
            Assert.Contains("ObvaRo3 'usb1'", all);
            Assert.Contains("IrNetBoxMK2 'box2' (00:1A:2B:00:00:02) at 127.0.0.2", all);
            Assert.Contains("ObvaRoXIp 'xip' (00:1A:2B:00:00:05) at 127.0.0.5", all);
            var boxes = hub.Send("hubquery=\"list irnetboxes\"");
            // Only box2, box3 and box4 have IrNetBoxMK types; usb1 and the ObvaRoXIp device xip
            // are left out.
            Assert.Equal(3, Regex.Matches(boxes, "IrNetBoxMK").Count);
            Assert.DoesNotContain("usb1", boxes);
            Assert.DoesNotContain("xip", boxes);
        }

        [Fact]
        public void FindAndForget_RescanKeepsBlacklistAndForgetEmptiesTheList()
        {
            using var hub = new Hub();
            hub.Send("hubquery=\"blacklist redrat\" name=\"box2\"");
            hub.Send("hubquery=\"find redrats\"");
            // The first find rescans; the second shows that box2 kept its blacklisting across the
            // rescan.
            Assert.Contains("at 127.0.0.2 (blacklisted)", hub.Send("hubquery=\"find redrats\""));
            Assert.Equal("OK", hub.Send("hubquery=\"forget redrats\""));
            Assert.Equal("No RedRat devices in list", hub.Send(ListRedRats));
            // After forget, a find fills the list again from the devices file.
            Assert.Contains("ObvaRo3 'usb1'", hub.Send("hubquery=\"find redrats\""));
        }

        [Fact]
        public void AddAndRemove_ByIpHostNameAndMac()
        {
            using var hub = new Hub();
            hub.Send("hubquery=\"forget redrats\"");
            Assert.Contains("'box2'", hub.Send("hubquery=\"add irnetbox\" ip=\"127.0.0.2\""));
            // The host name is resolved to an address, and box3 is the device at 127.0.0.1.
            Assert.Contains("'box3'", hub.Send("hubquery=\"add irnetbox\" host=\"localhost\""));
            Assert.Contains("'usb1'", hub.Send("hubquery=\"add redrat\" name=\"usb1\""));
            Assert.Equal("An irNetBox with the given name or IP can't be found.", hub.Send("hubquery=\"add irnetbox\" name=\"usb1\""));
            Assert.Equal("A ObvaRo with the given name or IP can't be found.", hub.Send("hubquery=\"add redrat\" ip=\"127.0.0.9\""));

            Assert.Equal("No irNetBox found with name = usb1.", hub.Send("hubquery=\"remove irnetbox\" name=\"usb1\""));
            // Removing by MAC takes out box2, and the reply lists the devices that are left.
            var left = hub.Send("hubquery=\"remove irnetbox\" mac=\"00:1A:2B:00:00:02\"");
            Assert.Contains("'box3'", left);
            Assert.DoesNotContain("'box2'", left);
            Assert.Equal("Require device id (name, mac, ip or host)", hub.Send("hubquery=\"remove redrat\""));
            // The failed remove left usb1 in the list.
            Assert.Contains("'usb1'", hub.Send(ListRedRats));
        }

        [Fact]
        public void ConnectAndDisconnect_ShowInTheList()
        {
            using var hub = new Hub();
            Assert.Equal("OK", hub.Send("hubquery=\"connect irnetbox\" name=\"box2\""));
            Assert.Contains("at 127.0.0.2 (connected)", hub.Send(ListRedRats));
            Assert.Equal("OK", hub.Send("hubquery=\"disconnect redrat\" ip=\"127.0.0.2\""));
            Assert.DoesNotContain("(connected)", hub.Send(ListRedRats));
            // A send to box2 still answers OK after the disconnect, although the simulated device
            // refuses output while disconnected.
            Assert.Equal("OK", hub.Send("name=\"box2\" dataset=\"TV\" signal=\"Power\" output=\"1\""));
            Assert.Equal("No irNetBox found with name = usb1.", hub.Send("hubquery=\"connect irnetbox\" name=\"usb1\""));
            // usb1 is not of an IrNetBoxMK type, and tv9 is in no list at all.
            Assert.Equal("No ObvaRo found with name = tv9. Should it be added first?", hub.Send("hubquery=\"connect redrat\" name=\"tv9\""));
        }

        [Fact]
        public void Blacklist_RefusesOutputUntilWhitelisted()
        {
            using var hub = new Hub();
            const string send = "name=\"usb1\" dataset=\"TV\" signal=\"Power\"";
            Assert.Contains("ObvaRo3 'usb1' (blacklisted)", hub.Send("hubquery=\"blacklist redrat\" name=\"usb1\""));
            Assert.Equal("Cannot connect to RedRat with name = usb1 because it has been blacklisted", hub.Send(send));
            // The irnetbox form of whitelist fails for usb1, which has type ObvaRo3, so only the
            // redrat form lifts the blacklisting.
            Assert.Equal("Failed to find irNetBox with name = usb1", hub.Send("hubquery=\"whitelist irnetbox\" name=\"usb1\""));
            hub.Send("hubquery=\"whitelist redrat\" name=\"usb1\"");
            Assert.Equal("OK", hub.Send(send));

            // All five listed devices are blacklisted, giving one match each.
            Assert.Equal(5, Regex.Matches(hub.Send("hubquery=\"blacklist all redrats\""), "blacklisted").Count);
            Assert.DoesNotContain("blacklisted", hub.Send("hubquery=\"whitelist all redrats\""));
        }

        [Fact]
        public void SendSignal_ToEachKindOfDevice()
        {
            using var hub = new Hub();
            Assert.Equal("OK", hub.Send("name=\"usb1\" dataset=\"TV\" signal=\"Power\""));
            // Dataset and signal names match regardless of case, and the output shows the stored
            // name VolUp. Output 1:20,3-4 gives port 1 power 20 and expands 3-4 to ports 3 and 4,
            // which take power 33 when no power is given.
            Assert.Equal("OK", hub.Send("ip=\"127.0.0.2\" dataset=\"tv\" signal=\"volup\" output=\"1:20,3-4\""));
            // The duration is turned into a repeat count, which is 7 for this signal, instead of a
            // fixed number of repeats.
            Assert.Equal("OK", hub.Send("host=\"localhost\" dataset=\"Sky\" signal=\"Play\" output=\"5:10\" duration=\"500\""));
            Assert.Equal("OK", hub.Send("mac=\"00:1A:2B:00:00:04\" dataset=\"Amp\" signal=\"Mute\" output=\"2\" repeats=\"3\""));
            Assert.Equal("OK", hub.Send("name=\"xip\" dataset=\"Sky\" signal=\"Pause\" output=\"1\""));
            // A networked box needs at least one output while usb1 takes none; this failed send
            // prints nothing, so five lines are expected below.
            Assert.Equal("No outputs specified (output)", hub.Send("name=\"box4\" dataset=\"TV\" signal=\"Power\""));

            // usb1 lists no outputs because an ObvaRo3 outputs with a null list; signals sent
            // without repeats or duration show repeats 0.
            Assert.Equal(new[] { "usb1: Power repeats 0 outputs []", "box2: VolUp repeats 0 outputs [1:20,3:33,4:33]",
                                 "box3: Play repeats 7 outputs [5:10]", "box4: Mute repeats 3 outputs [2:33]", "xip: Pause repeats 0 outputs [1:33]" },
                         hub.Output);
        }

        [Fact]
        public void SendRawData_SendsOrFails()
        {
            using var hub = new Hub();
            Assert.Equal("OK", hub.Send("name=\"usb1\" data=\"00008CA0020230069A00010000\""));
            // A raw block has no signal name, so the device prints data in its place.
            Assert.Equal(new[] { "usb1: data repeats 0 outputs []" }, hub.Output);
            // ZZ is not hex, so parsing fails and the reply starts with FAILED; the next case
            // refuses the good block because it declares two lengths and maxlengths allows one.
            Assert.StartsWith("FAILED. ", hub.Send("name=\"usb1\" data=\"00008CA0ZZ\""));
            Assert.Equal("FAILED. Data block has 2 lengths, more than the maximum of 1.",
                         hub.Send("name=\"usb1\" data=\"00008CA0020230069A00010000\" maxlengths=\"1\""));
        }

        [Fact]
        public void SignalFiles_ListAddAndLoad()
        {
            using var hub = new Hub();
            // The datasets come from signals.xml (TV and Sky) and from Amp.txt, which is named
            // after its file.
            Assert.Equal("{\nTV\nSky\nAmp\n}", hub.Send(ListDatasets));
            Assert.Equal("{\nPower\nVolUp\nVolDown\n}", hub.Send("hubquery=\"list signals in dataset\" dataset=\"tv\""));

            var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "Amp.txt");
            File.WriteAllText(file, "Loud 00008CA00102300000\n");
            // Adding a second file named Amp.txt merges its signals into the existing Amp dataset,
            // as the next list shows.
            Assert.Equal("OK", hub.Send($"hubquery=\"add ir-file\" file=\"{file}\""));
            Assert.Equal("{\nPower\nMute\nLoud\n}", hub.Send("hubquery=\"list signals in dataset\" dataset=\"Amp\""));

            // Loading, unlike adding, replaces all datasets, so Amp is gone.
            Assert.Equal("OK", hub.Send("hubquery=\"load ir-file\" file=\"signals.xml\""));
            Assert.Equal("{\nTV\nSky\n}", hub.Send(ListDatasets));
            Assert.Equal("Failed to load missing.xml", hub.Send("hubquery=\"load ir-file\" file=\"missing.xml\""));
            // A .dat file is ignored and leaves the datasets unchanged.
            Assert.Equal("Ignoring signal database file: signals.dat", hub.Send("hubquery=\"add ir-file\" file=\"signals.dat\""));
            Assert.Equal("{\nTV\nSky\n}", hub.Send(ListDatasets));
        }

        [Fact]
        public async Task Config_SaveAndLoadFromFileUrlAndStart()
        {
            var file = Path.GetFullPath("hub.cfg");
            using (var hub = new Hub())
            {
                var outside = Path.Combine(Directory.CreateTempSubdirectory().FullName, "hub.cfg");
                // A save into the temporary directory is refused and leaves no file, while the
                // relative name below succeeds.
                Assert.StartsWith("Failed to write config to " + outside, hub.Send($"hubquery=\"save config\" file=\"{outside}\""));
                Assert.False(File.Exists(outside));

                hub.Send("hubquery=\"forget redrats\"");
                hub.Send("hubquery=\"add irnetbox\" ip=\"127.0.0.4\"");
                hub.Send("hubquery=\"add redrat\" name=\"usb1\"");
                hub.Send("hubquery=\"blacklist redrat\" name=\"usb1\"");
                Assert.Equal("OK", hub.Send("hubquery=\"save config\" file=\"hub.cfg\""));

                hub.Send("hubquery=\"forget redrats\"");
                // The list was emptied first, so the loaded entries come from the file alone, and
                // box2, which was never added, stays out.
                Assert.Equal("OK", hub.Send($"hubquery=\"load config\" file=\"{file}\""));
                var list = hub.Send(ListRedRats);
                Assert.Contains("at 127.0.0.4", list);
                Assert.Contains("'usb1' (blacklisted)", list);
                Assert.DoesNotContain("box2", list);

                hub.Send("hubquery=\"forget redrats\"");
                // The same file is loaded again over HTTP from a local HttpListener; the task
                // serves a single request and is awaited after the hub has replied.
                var url = $"http://127.0.0.1:{Hub.FreePort()}/";
                using var http = new HttpListener();
                http.Prefixes.Add(url);
                http.Start();
                var serve = Task.Run(() =>
                {
                    var context = http.GetContext();
                    context.Response.OutputStream.Write(File.ReadAllBytes(file));
                    context.Response.Close();
                });
                Assert.Equal("OK", hub.Send($"hubquery=\"load config\" file=\"{url}hub.cfg\""));
                await serve;
                Assert.Contains("'usb1' (blacklisted)", hub.Send(ListRedRats));
            }

            // Passing the file to Startup restores the saved list when the hub starts.
            using (var hub = new Hub(file))
                Assert.Contains("'usb1' (blacklisted)", hub.Send(ListRedRats));
        }

        [Fact]
        public async Task HardwareQueries_TypeFirmwareResetAndResetNic()
        {
            using var hub = new Hub();
            Assert.Equal("IrNetBoxMK2", hub.Send("hardwarequery=\"hardware type\" name=\"box2\""));
            Assert.Equal("1.0 (simulated)", hub.Send("hardwarequery=\"firmware version\" name=\"box3\""));
            Assert.Equal("OK", hub.Send("hardwarequery=\"reset\" name=\"xip\""));
            // Reset is refused for ObvaRo3, and the network reset is refused for an MK2.
            Assert.Equal("Unable to reset this type of hardware: ObvaRo3", hub.Send("hardwarequery=\"reset\" name=\"usb1\""));
            Assert.Equal("Unable to reset network interface for this type of hardware: IrNetBoxMK2", hub.Send("hardwarequery=\"reset nic\" name=\"box2\""));

            var watch = Stopwatch.StartNew();
            // The MK3 and MK4 network resets are sent at the same time on two connections, and
            // both must answer OK between 8 and 15 seconds after the start. The simulated resets
            // only disconnect, so the (connected) entries afterwards show that the hub connected
            // both boxes again.
            var mk3 = Task.Run(() => hub.Send("hardwarequery=\"reset nic\" name=\"box3\""));
            var mk4 = Task.Run(() => hub.Send("hardwarequery=\"reset nic\" name=\"box4\""));
            Assert.Equal("OK", await mk3);
            Assert.Equal("OK", await mk4);
            Assert.InRange(watch.ElapsedMilliseconds, 8000, 15000);
            var list = hub.Send(ListRedRats);
            Assert.Contains("at 127.0.0.1 (connected)", list);
            Assert.Contains("at 127.0.0.4 (connected)", list);
        }

        /// <summary>
        /// Each case sends one bad command to a fresh hub and expects that exact reply. The cases
        /// cover single-quoted values, unknown keys, zero or several device ids, only half of
        /// dataset and signal, data given with dataset, repeats given with duration, a repeat count
        /// of 256, unknown queries, a query missing its file, and an unknown dataset, signal or
        /// device.
        /// </summary>
        [Theory]
        [InlineData("name='usb1'", "Command not in correct format.")]
        [InlineData("colour=\"red\"", "Unknown property 'colour'")]
        [InlineData("dataset=\"TV\" signal=\"Power\"", "No id given. Must supply name, mac address (mac), ip address (ip) or host name (host)")]
        [InlineData("name=\"usb1\" ip=\"127.0.0.2\" dataset=\"TV\" signal=\"Power\"", "Too many ids given. Require exactly one of name, mac, ip or host")]
        [InlineData("name=\"usb1\" signal=\"Power\"", "The 'dataset' parameter must be specified with the 'signal' parameter.")]
        [InlineData("name=\"usb1\" dataset=\"TV\"", "The 'signal' parameter must be specified with the 'dataset' parameter.")]
        [InlineData("name=\"usb1\"", "No IR signal or data specified. Must give either 'dataset' and 'signal' or 'data' parameters.")]
        [InlineData("name=\"usb1\" data=\"00\" dataset=\"TV\"", "Cannot specify 'data' and 'dataset' + 'signal' in the same command.")]
        [InlineData("name=\"usb1\" dataset=\"TV\" signal=\"Power\" repeats=\"2\" duration=\"100\"", "Error: repeats and duration cannot be used together.")]
        [InlineData("name=\"usb1\" dataset=\"TV\" signal=\"Power\" repeats=\"256\"", "Failed to assign 256 to repeats. Repeat count must be less than 256")]
        [InlineData("hubquery=\"make tea\"", "Failed to interpret hub query 'make tea'")]
        [InlineData("hardwarequery=\"make tea\" name=\"usb1\"", "Failed to interpret device query make tea")]
        [InlineData("hubquery=\"load config\"", "Missing file parameter")]
        [InlineData("name=\"usb1\" dataset=\"Radio\" signal=\"Power\"", "Failed to find dataset Radio")]
        [InlineData("name=\"usb1\" dataset=\"TV\" signal=\"Eject\"", "Failed to find signal Eject")]
        [InlineData("name=\"tv9\" dataset=\"TV\" signal=\"Power\"", "Failed to find RedRat with name = tv9")]
        public void Errors_AnswerTheCheckedMessage(string command, string reply)
        {
            using var hub = new Hub();
            Assert.Equal(reply, hub.Send(command));
        }
    }
}

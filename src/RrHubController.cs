/*
 * Accepts text commands from a TCP listener and answers each one with a ReturnMessage, sending it
 * to signal transmission, hub queries or device hardware queries. Startup must run first: it needs
 * loaded signal data in SignalService, creates the ConnectionManager, optionally scans for
 * devices, starts the CommandSource listener and then replays any configuration file through that
 * same listener. The handlers share the connection manager and the signal service. Some handlers
 * return null when the reply is sent later through Command.ProcessReturn, after queued or delayed
 * work finishes. Failures are logged and turned into error replies rather than thrown back to the
 * listener.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using NLog;
using ObvaRo.IR;
using ObvaRo.ObvaRo3;
using ObvaRo.ObvaRo4;
using ObvaRo.ObvaRo4.StreamIO.XPort;
using ObvaRo.Util;
using ObvaRo.ObvaRoHub.Connection;

namespace ObvaRo.BrimeFen
{
	public class RrHubController
	{
		/// <summary>
		/// One instance is shared by every success reply, since a single-line message has no state
		/// that changes after construction.
		/// </summary>
		private readonly ReturnMessage okMessage = new ReturnMessage("OK");

		private const string missingDeviceIdMessage = "Require device id (name, mac, ip or host)";

		private static readonly Logger logger = LogManager.GetCurrentClassLogger();

		private CommandSource commandSource;
		private ConnectionManager connectionManager;

		/// <summary>
		/// These are the defaults InitComms uses unless the properties are set before Startup: TCP
		/// port 40000 and 20 connections.
		/// </summary>
		public RrHubController()
		{
			SocketPort = 40000;
			NumberConnections = 20;
		}

		/// <summary>
		/// Must be set, with signal data already loaded, before Startup, which throws otherwise.
		/// </summary>
		public SignalDbService SignalService { get; set; } 

		public static Version Version
		{
			get { return Assembly.GetExecutingAssembly().GetName().Version; }
		}

		public void Startup(string configFile, bool doRedRatSearch)
		{
			if (!SignalService.HaveSignalData)
			{
				throw new Exception("Signal DB data has not been set.");
			}

			// The manager must exist before scanning and before the listener starts, because every
			// handler uses it.
			this.connectionManager = new ConnectionManager();

			// Start talking to RRs
			if (doRedRatSearch) { this.FindRedRats(); }
			// Listening starts before the config file is read, because LoadConfig feeds its lines
			// through this.commandSource.
			this.InitComms();

			if (string.IsNullOrEmpty(configFile))
			{
				// No config file
				return;
			}

			// Process configuration file
			logger.Info("Loading configuration from " + configFile);
			var returnMsg = this.LoadConfig(configFile);
			// LoadConfig reports a file it cannot read as an error reply rather than an exception,
			// so a bad path does not stop startup and the reply is only logged.
			if (returnMsg != null) { logger.Debug(returnMsg.Message); }
		}

		public string AppInfo { get; set; }

		public int SocketPort { get; set; }

		public int NumberConnections { get; set; }

		private void FindRedRats()
		{
			logger.Info("Searching for RedRat devices... ");
			this.connectionManager.FindRedRats();
			// Copied to a list so the sequence is enumerated once for both the emptiness check and
			// the printout.
			var rrList = this.connectionManager.RedRats.ToList();

			if (rrList.Any())
			{
				logger.Info("\nFound the following RedRat devices:");
				foreach (var rr in rrList)
				{
					logger.Info(" >> " + rr);
				}
				logger.Info("");
			}
			else
			{
				logger.Warn("Failed to locate any RedRat hardware.");
			}
		}

		private void InitComms()
		{
			// HandleCommand is attached before listening starts, so no command arrives without a
			// subscriber. StartListening runs on a pool thread, so InitComms returns at once.
			this.commandSource = new CommandSource(this.SocketPort, this.NumberConnections);

			// Register to hear about new commands
			this.commandSource.NewCommand += HandleCommand;

			// Start the CommandSource listening
			Task.Run(() => { this.commandSource.StartListening(); });

			logger.Debug("Listening for commands on TCP port {0}\n", this.SocketPort);
		}

		/// <summary>
		/// Commands that are not queries are signal transmissions, and queries split into hub-level
		/// and hardware-level ones. Any exception that escapes the handlers becomes an error reply
		/// built from its message.
		/// </summary>
		private ReturnMessage HandleCommand(Command command)
		{
			try
			{
				if (!command.IsQuery)
				{
					return TransmitSignal(command);
				}

				return command.IsHubQuery ? this.HandleHubQuery(command) : HandleHardwareQuery(command);
			}
			catch (Exception ex)
			{
				// Unexpected exception
				return RaiseError(ex);
			}
		}


		private ReturnMessage HandleHubQuery(Command command)
		{
			// Matching ignores case and surrounding spaces, so " Hub Version " selects the hub
			// version case. Unknown text falls through to the error at the end of the method.
			var hubQuery = command.HubQuery.ToLower().Trim();

			switch (hubQuery)
			{
				case "hub version":
					return new ReturnMessage(this.AppInfo);

				case "list redrats":
					// The bool chooses whether the list is narrowed to ObvaRo4-type devices.
					return this.ListAllRedRats(false);

				case "list irnetboxes":
					return this.ListAllRedRats(true);

				case "add redrat":
					return AddRedRat(command, false);

				case "add irnetbox":
					return AddRedRat(command, true);

				case "connect redrat":
					return ConnectRedRat(command, false);

				case "connect irnetbox":
					return ConnectRedRat(command, true);

				case "disconnect redrat":
					return DisconnectRedRat(command, false);

				case "disconnect irnetbox":
					return this.DisconnectRedRat(command, true);

				case "remove redrat":
					return RemoveRedRat(command, false);

				case "remove irnetbox":
					return RemoveRedRat(command, true);

				case "whitelist all redrats":
					// Whitelisting or blacklisting every device replies with the updated full
					// list, not OK.
					this.connectionManager.WhitelistAllRedRats();
					return ListAllRedRats(false);

				case "blacklist all redrats":
					this.connectionManager.BlacklistAllRedRats();
					return this.ListAllRedRats(false);

				case "whitelist redrat":
					return this.WhitelistRedRat(command, false);

				case "whitelist irnetbox":
					return this.WhitelistRedRat(command, true);

				case "blacklist redrat":
					return this.BlacklistRedRat(command, false);

				case "blacklist irnetbox":
					return this.BlacklistRedRat(command, true);

				case "find redrats":
					this.connectionManager.FindRedRats();
					return ListAllRedRats(false);

				case "forget redrats":
					this.connectionManager.ForgetRedRats();
					return okMessage;

				case "add ir-file":
					if (String.IsNullOrEmpty(command.File))
					{
						return RaiseError("Missing file parameter");
					}
					// add ir-file merges the file into the existing signal data, overwriting
					// same-named signals, while load ir-file in the next case replaces the data.
					return LoadIrFile(command.File, false);

				case "load ir-file":
					if (String.IsNullOrEmpty(command.File))
					{
						return RaiseError("Missing file parameter");
					}
					return LoadIrFile(command.File, true);

				case "list datasets":
					// With no signal data, the reply is still a block that holds only the two
					// braces.
					var msg = ReturnMessage.BeginMultilineMessage();

					foreach (var deviceName in SignalService.GetDeviceNames())
					{
						msg.AddLine(deviceName);   
					}

					return msg.EndMultilineMessage();

				case "list signals in dataset":
					if (String.IsNullOrEmpty(command.DatasetName))
					{
						return RaiseError("Missing dataset name (dataset parameter)");
					}
					var signals = SignalService.GetSignalNamesInDevice(command.DatasetName);
					// A null list means either no signal data is loaded or no dataset has that
					// name, compared without case.
					if (signals == null) { return RaiseError("Failed to find dataset " + command.DatasetName); }

					var signalsMsg = ReturnMessage.BeginMultilineMessage();
					foreach (var signalName in signals)
					{
						signalsMsg.AddLine(signalName);
					}
					signalsMsg.EndMultilineMessage();
					return signalsMsg;

				case "save config":
					// Besides requiring a file, this case resolves the path against the working
					// folder and requires it to lie beneath that folder. With a working folder of
					// /srv/hub, cfg.txt resolves to /srv/hub/cfg.txt and is accepted, while
					// ../cfg.txt resolves to /srv/cfg.txt and is refused. The appended separator
					// also refuses /srv/hubx/cfg.txt.
					if (String.IsNullOrEmpty(command.File))
					{
						return RaiseError("Missing file parameter");
					}
					// The file is kept inside the hub's working folder.
					if (!Path.GetFullPath(command.File).StartsWith(Path.TrimEndingDirectorySeparator(Environment.CurrentDirectory) + Path.DirectorySeparatorChar))
					{
						return RaiseError("Failed to write config to " + command.File + ". The file must be inside " + Environment.CurrentDirectory);
					}
					try
					{
						// GenerateConfig is lazy, so errors raised while it reads the device lists
						// surface inside this try and are reported as write failures.
						File.WriteAllLines(command.File, GenerateConfig());
					}
					catch (Exception ex)
					{
						return RaiseError("Failed to write config to " + command.File + ". " + ex.Message);
					}
					logger.Debug("Configuration save to file '{0}'.", command.File);
					return okMessage;

				case "load config":
					if (String.IsNullOrEmpty(command.File))
					{
						return RaiseError("Missing file parameter");
					}
					return LoadConfig(command.File);
			}

			return RaiseError("Failed to interpret hub query '" + command.HubQuery + "'");
		}

		/// <summary>
		/// Only an IP address or a name can identify a device to add, and unlike connect and
		/// disconnect, a MAC address alone is refused. The reply is the updated device list.
		/// </summary>
		private ReturnMessage AddRedRat(Command command, bool irnetboxOnly)
		{
			// Before we search for this device, check we have enough data
			if (command.IpAddress == null && command.Name == null)
			{
				return RaiseError("Require name, IP or hostname to add redrat");
			}

			// Add the RedRat
			this.connectionManager.AddObvaRoByCommand(command, irnetboxOnly);

			return this.ListAllRedRats(irnetboxOnly);
		}

		/// <summary>
		/// Removal, whitelisting and blacklisting all require Command.HaveUnambiguousId, and each
		/// replies with the updated list.
		/// </summary>
		private ReturnMessage RemoveRedRat(Command command, bool irnetboxOnly)
		{
			if (!command.HaveUnambiguousId)
			{
				return RaiseError(missingDeviceIdMessage);
			}

			// Remove the RedRat
			this.connectionManager.RemoveObvaRoByCommand(command, irnetboxOnly);

			return this.ListAllRedRats(irnetboxOnly);
		}

		private ReturnMessage ConnectRedRat(Command command, bool irnetboxOnly)
		{
			// Before we search for this device, check we have enough data
			if (command.IpAddress == null && command.Name == null && command.MacAddress == null)
			{
				return RaiseError("Require name, MAC, IP or hostname to connect to redrat");
			}

			// Go get the hardware
			try
			{
				// Only GetRedRatFailedException gets a specific reply here, and other exceptions
				// reach the catch in HandleCommand.
				this.connectionManager.ConnectObvaRoByCommand(command, irnetboxOnly);
			}
			catch (GetRedRatFailedException ex)
			{
				return this.RaiseError(command, ex);
			}

			return this.okMessage;
		}

		private ReturnMessage DisconnectRedRat(Command command, bool irnetboxOnly)
		{
			// Before we search for this device, check we have enough data
			if (command.IpAddress == null && command.Name == null && command.MacAddress == null)
			{
				return RaiseError("Require name, MAC, IP or hostname to disconnect from redrat");
			}

			// Go get the hardware
			this.connectionManager.DisconnectObvaRoByCommand(command, irnetboxOnly);

			return this.okMessage;
		}

		private ReturnMessage WhitelistRedRat(Command command, bool irnetboxOnly)
		{
			// Check we have a device id
			if (!command.HaveUnambiguousId)
			{
				return RaiseError(missingDeviceIdMessage);
			}

			// Whitelist the redrat
			var devtype = irnetboxOnly ? "irNetBox" : "RedRat device";
			// The manager returns false when no device matches the command's id, and that becomes
			// an error naming the device kind.
			if (!this.connectionManager.WhitelistObvaRoByCommand(command, irnetboxOnly))
			{
				return RaiseError("Failed to find " + devtype + " with " + command.ObvaRoId);
			}

			return this.ListAllRedRats(irnetboxOnly);
		}

		private ReturnMessage BlacklistRedRat(Command command, bool irnetboxOnly)
		{
			// Check we have a device id
			if (!command.HaveUnambiguousId)
			{
				return RaiseError(missingDeviceIdMessage);
			}

			// Find the redrat
			var devtype = irnetboxOnly ? "irNetBox" : "RedRat device";
			if (!this.connectionManager.BlacklistObvaRoByCommand(command, irnetboxOnly))
			{
				return RaiseError("Failed to find " + devtype + " with " + command.ObvaRoId);
			}

			return this.ListAllRedRats(irnetboxOnly);
		}

		/// <summary>
		/// Writes the configuration as comment lines plus hubQuery commands that LoadConfig can
		/// replay. Each manually added device gets an add line, and also a blacklist line if it is
		/// blacklisted. Scanned devices appear only when they are blacklisted.
		/// </summary>
		private IEnumerable<string> GenerateConfig()
		{
			yield return "# RedRatHub configuration file";
			yield return String.Format("# Generated at {0}", DateTime.Now);

			var manuallyAdded = this.connectionManager.GetManuallyAddedDevices();
			var scannedDevices = this.connectionManager.GetScannedDevices();

			foreach (var device in manuallyAdded)
			{
				// Return the command to add the device manually
				var id = GetDeviceIdentifier(device);

				yield return "hubQuery=\"add redrat\" " + id;
				if (device.IsBlacklisted)
				{
					yield return "hubQuery=\"blacklist redrat\" " + id;
				}
			}

			foreach (var device in scannedDevices.Where(d => d.IsBlacklisted))
			{
				var id = GetDeviceIdentifier(device);

				yield return "hubQuery=\"blacklist redrat\" " + id;
			}
		}

		/// <summary>
		/// ObvaRo4 devices and IP-type ObvaRoX devices are written by IP address, and every other
		/// type is written by name.
		/// </summary>
		private static string GetDeviceIdentifier(ConnectionInfo device)
		{
			if (LocationInfo.IsObvaRo4(device.RrLocInfo.RRType) 
				|| 
				(LocationInfo.IsObvaRoX(device.RrLocInfo.RRType) && LocationInfo.IsIP(device.RrLocInfo.RRType)))
			{
				return string.Format("ip=\"{0}\"", device.IpAddress);
			}
			else
			{
				return "name=\"" + device.RrLocInfo.Name + "\"";
			}
		}

		private ReturnMessage LoadConfig(string file)
		{
			IEnumerable<string> lines;
			try
			{
				// ToList reads the whole source here, so read failures are caught by this try
				// rather than during the loops below.
				lines = IO.ReadFileOrUrl(file).ToList();
			}
			catch (Exception ex)
			{
				return RaiseError("Failed to read config from " + file + ". " + ex.Message);
			}

			var sb = new StringBuilder("\nConfiguration:\n");
			// Lines beginning with # and blank lines are skipped, both for the log and for
			// processing.
			foreach (var line in lines.Where(c => !c.StartsWith("#") && !String.IsNullOrWhiteSpace(c)))
			{
				sb.Append(" > " + line + "\n");
			}
			logger.Debug(sb);

			// Each line is processed as if a client had sent it, with null where a socket context
			// would be. The results of the lines are not collected, so the reply is OK once all
			// lines have run.
			foreach (var line in lines.Where(c => !c.StartsWith("#") && !String.IsNullOrWhiteSpace(c)))
			{
				this.commandSource.ProcessMessage(line, null);
			}

			return this.okMessage;
		}

		private ReturnMessage LoadIrFile(string file, bool clearCurrentData)
		{
			try
			{
				// A clearCurrentData of true replaces all signal data, and false merges the file
				// in. Load failures, including an unrecognised extension, become an error reply.
				this.SignalService.LoadSignalsFromFile(file, clearCurrentData);
				return this.okMessage;
			}
			catch (Exception ex)
			{
				return RaiseError(ex.Message);
			}
		}

		private ReturnMessage ListAllRedRats(bool irnetboxOnly)
		{
			return this.ListDevices(this.connectionManager.RedRats, irnetboxOnly);
		}

		protected ReturnMessage ListDevices(IEnumerable<ConnectionInfo> rrs, bool irnetboxOnly)
		{
			var rrList = rrs.ToList();
			// The emptiness check runs before the ObvaRo4 filter, so a list with devices but none
			// of that type returns a block holding only braces.
			if (!rrList.Any())
			{
                return new ReturnMessage("No RedRat devices in list");
			}

			if (irnetboxOnly)
			{
				rrList = rrList.Where(r => LocationInfo.IsObvaRo4(r.RrLocInfo.RRType)).ToList();
			}

			var returnMsg = ReturnMessage.BeginMultilineMessage();

			foreach (var rr in rrList)
			{
				returnMsg.AddLine(rr.ToString());
			}
			return returnMsg.EndMultilineMessage();
		}

		private ReturnMessage HandleHardwareQuery(Command command)
		{
			try
			{
				// Only case is normalised here, so surrounding spaces stay part of the query.
				var hardwareQuery = command.HardwareQuery.ToLower();

				// Get details on this connection
				var connInfo = this.connectionManager.FindConnectionInfoByCommand(command);
				// The connection info is looked up first so the type is known before
				// GetObvaRoByCommand is called, and hardware type needs nothing more than this.
				var type = connInfo.RrLocInfo.RRType;

				// Reset the network adapter
				if (hardwareQuery == "reset nic")
				{
					// This is slighlty different depending on the type
					if (LocationInfo.IsMKIII(type))
					{
						// Super simple!
						var setup = new NodeSetup(connInfo.RrLocInfo as ObvaRo4XPortLocationInfo);
						setup.GetSetupData();
						setup.ResetNode();
					}
					else if (LocationInfo.IsMKIV(type) || LocationInfo.IsObvaRoX_IP(type))
					{
						// Just a case of resetting the UDP
						this.connectionManager.ResetUdpByCommand(command);
					}
					else
					{
						// We can't do this for super-old or unknown hardware
                        return new ReturnMessage(string.Format("Unable to reset network interface for this type of hardware: {0}", type));
					}

					// The reply is deferred. After 8 seconds the device is fetched again, and the
					// second continuation sends a reply through the command's socket arguments: an
					// error if that fetch failed with GetRedRatFailedException, otherwise OK.
					logger.Trace("Waiting {0}s for network interface at {1} to restart...", 8, command.ObvaRoId);
					// Add delay to allow the card to restart
					Task.Delay(8000)
						.ContinueWith(_ => connectionManager.GetObvaRoByCommand(command))
						.ContinueWith(t => command.ProcessReturn(t.Exception?.InnerException is GetRedRatFailedException ex ? RaiseError(command, ex) : okMessage, command.SocketAsyncEventArgs));
					// Return null because we don't have a return message yet
					return null; 
				}

				if (hardwareQuery == "hardware type")
				{
					return new ReturnMessage(type.ToString());
				}

				// Get a reference to the hardware
				var rr = this.connectionManager.GetObvaRoByCommand(command);

				switch (hardwareQuery)
				{
					case "firmware version":
						return new ReturnMessage(rr.FirmwareVersion);

					case "reset":
						// Only IObvaRo4_III devices can be reset, and after ResetDevice the device
						// is disconnected in the manager.
						var resettable = rr as IObvaRo4_III;
						if (resettable == null)
						{
							return new ReturnMessage("Unable to reset this type of hardware: " + rr.DeviceInformation.ProductName);
						}
						resettable.ResetDevice(false);
						this.connectionManager.DisconnectObvaRoByCommand(command, false);
						return this.okMessage;
				}

				// Do we have a query we recognise?
                return RaiseError("Failed to interpret device query " + command.HardwareQuery);
			}
			catch (GetRedRatFailedException ex)
			{
				// This catch covers lookup failures from both FindConnectionInfoByCommand and
				// GetObvaRoByCommand.
				return this.RaiseError(command, ex);
			}
		}

		private ReturnMessage TransmitSignal(Command command)
		{
			try
			{
				// Handle all connections
				var rr = this.connectionManager.GetObvaRoByCommand(command);
				var type = rr.LocationInformation.RRType;

				IRPacket signal;
				// Raw data in the command takes priority over a named signal, and MaxLengths
				// defaults to 16 when it is not given.
				if (!String.IsNullOrEmpty(command.Data))
				{
					// Are we sending raw data?
					signal = ObvaRo4XPort.DataBlockToModulatedSignal(command.Data, command.MaxLengths ?? 16);
				}
				else
				{
					// Without raw data, we need an XML database of signals
					if (!this.SignalService.HaveDevice(command.DatasetName))
					{
                        return RaiseError("Failed to find dataset " + command.DatasetName);
					}

					signal = this.SignalService.GetSignal(command.DatasetName, command.SignalName);
					if (signal == null)
					{
						return RaiseError("Failed to find signal " + command.SignalName);
					}
				}

				// Repeat this signal a number of times?
				if (command.RepeatCount > 0)
				{
					// A positive repeat count wins over a repeat duration, and with neither, the
					// signal is sent once as loaded.
					signal = ModulatedSignal.CreateSignalOfRepeatCount(signal, command.RepeatCount);
				}
				else if (command.RepeatDuration > 0)
				{
					signal = ModulatedSignal.CreateSignalOfDuration(signal, command.RepeatDuration);
				}

				// Output the signal differently depending on the type
				if (LocationInfo.IsObvaRo4(type))
				{
					// We need an output
					if (command.Outputs == null || command.Outputs.Length == 0)
					{
						// ObvaRo4 types need at least one output port before they can send.
						return RaiseError("No outputs specified (output)");
					}

					// Output the signal, asynchronously if we're able
					return (LocationInfo.IsMKIII(type) || LocationInfo.IsMKIV(type))
						? OutputSignalAsync(rr as IObvaRo4_III, command, signal)
						: OutputSignalSync(rr as IObvaRo4, command, signal);
				}
				else if (LocationInfo.IsObvaRo3(type) || LocationInfo.IsObvaRoX(type))
				{
					// Output the signal, asynchronously if we're able
					if (LocationInfo.IsObvaRoX(type) && command.Outputs != null && command.Outputs.Length > 0)
					{
						// ObvaRoX devices use the queued asynchronous path only when outputs are
						// given. Otherwise, as for ObvaRo3, the signal is sent directly and OK is
						// returned.
						return OutputSignalAsync(rr as IObvaRo4_III, command, signal);
					}
					else
					{
						rr.OutputModulatedSignal(signal);
						return this.okMessage;
					}
				}

				// This hub doesn't support this type of hardware
				return new ReturnMessage("Unknown RedRat type " + type);
			}
			catch (GetRedRatFailedException ex)
			{
				return this.RaiseError(command, ex);
			}
			catch (Exception ex)
			{
				// Other exceptions are caught here, so the catch in HandleCommand is not reached
				// for transmissions.
				return RaiseError("FAILED. " + ex.Message);
			}
		}

		/// <summary>
		/// Holds the device lock from LockRR4 across the output change and the transmission, so
		/// concurrent commands cannot change the enabled outputs between setup and sending. The
		/// finally block releases the lock even when output throws. All outputs are disabled first,
		/// so only the command's ports end up enabled.
		/// </summary>
		private ReturnMessage OutputSignalSync(IObvaRo4 rr4, Command command, IRPacket signal)
		{
			// Synchronise transmission in case of simultaneous commands
			rr4.LockRR4();
			try
			{
				// Configure the outputs
				rr4.SetAllIROutputsEnabled(false);

				var outputPorts = new OutputList();
				outputPorts.AddRange(command.Outputs);
				rr4.EnabledIROutputs = outputPorts;

				rr4.OutputModulatedSignal(signal);
			}
			finally
			{
				// Clean up by releasing this RedRat
				rr4.ReleaseRR4();
			}

			// Success!
			return this.okMessage;
		}

		/// <summary>
		/// Queues the signal on the manager's per-device queue and returns null. The callback later
		/// sends either the error's message or OK through Command.ProcessReturn.
		/// </summary>
		private ReturnMessage OutputSignalAsync(IObvaRo4_III rr4, Command command, IRPacket signal)
		{
			// Synchronise outputting by using a CommandQueue for each RedRat
			var outputPorts = new OutputList();
			outputPorts.AddRange(command.Outputs);
			this.connectionManager.GetAsyncOutputManager(rr4).QueueSignal(signal, outputPorts, r =>
			{
				command.ProcessReturn(r.Error != null 
					? new ReturnMessage(r.Error.Message) 
					: this.okMessage, command.SocketAsyncEventArgs);
			});

			// Just return null because we don't have a response now - one will be sent after the signal has been outputted
			return null;
		}

		public void Shutdown()
		{
			// The null-conditional calls let Shutdown run before Startup, or without it.
			this.commandSource?.Close();
			this.connectionManager?.Close();
		}

		private ReturnMessage RaiseError(Command command, GetRedRatFailedException gex)
		{
			// Turns the failure reason into a reply that names the device id the command used.
			switch (gex.Reason)
			{
				case GetRedRatFailedException.ReasonEnum.NoSuchDevice:
					return RaiseError("Failed to find RedRat with " + command.ObvaRoId);

				case GetRedRatFailedException.ReasonEnum.ConnectionFailed:
					// Just do some checking on socketexception
					if (((gex.InnerException as SocketException)?.ErrorCode == 10061))
					{
						return RaiseError("Connection refused by RedRat " + command.ObvaRoId + ". Is another app using it?");
					}
					else
					{
						// The lock keeps the chain from one failure together in the log when
						// several commands fail at once on this controller.
						lock (this)
						{
							logger.Error(gex);
							Exception inner = gex;
							while (inner.InnerException != null)
							{
								inner = inner.InnerException;
								logger.Error(inner);
							}
                            return RaiseError("Failed to connect to RedRat with ID = " + command.ObvaRoId);
						}
					}

				case GetRedRatFailedException.ReasonEnum.Blacklisted:
                    return RaiseError("Cannot connect to RedRat with " + command.ObvaRoId + " because it has been blacklisted");

				default:
					return RaiseError("Unable to find the RedRat device.");
			}
		}

		/// <summary>
		/// Logs the text and wraps it as a single-line reply, so error replies have the same shape
		/// as any other single-line response.
		/// </summary>
		private static ReturnMessage RaiseError(string message)
		{
			logger.Error(message);
			return new ReturnMessage(message);
		}

		/// <summary>
		/// Only the exception message goes to the client, and the stack trace goes to the trace
		/// log.
		/// </summary>
		private static ReturnMessage RaiseError(Exception ex)
		{
			logger.Error(ex.Message);
			logger.Trace(ex.StackTrace);
			return new ReturnMessage(ex.Message);
		}
	}
}

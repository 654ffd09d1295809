/*
 * Keeps a concurrent map from each device's LocationInfo to its ConnectionInfo. The map is filled
 * by a discovery scan that reconciles it with fresh results, or by commands that add one device by
 * IP/host or by name. Commands are resolved to a map key by FindLocationInfoByCommand, which tries
 * name, then MAC, then IP. Connect, disconnect, dispose, blacklist and removal all go through that
 * lookup. searchLock serialises scans only; every other method relies on the ConcurrentDictionary
 * alone.
 */
using ObvaRo.ObvaRo3;
using ObvaRo.ObvaRo4;
using ObvaRo.ObvaRo4.IO;
using ObvaRo.ObvaRo4.StreamIO;
using ObvaRo.ObvaRo4.StreamIO.IP;
using ObvaRo.ObvaRo4.StreamIO.X;
using ObvaRo.ObvaRo4.StreamIO.XPort;
using ObvaRo.ObvaRo4.StreamIO.XS;
using ObvaRo.Util;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using NLog;

namespace ObvaRo.BrimeFen
{
    //this class handles the discovery, connection, disconnection and lifetime management of the discovered RedRats.
    public class ConnectionManager
    {
        /// <summary>
        /// Written to only when a command adds or removes an entry.
        /// </summary>
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Taken only by FindRedRats; command methods can change devices while a scan runs.
        /// </summary>
        readonly object searchLock = new object();
        /// <summary>
        /// Lookups, TryAdd and the scan's Contains check all depend on how LocationInfo compares
        /// for equality.
        /// </summary>
        readonly ConcurrentDictionary<LocationInfo, ConnectionInfo> devices = new ConcurrentDictionary<LocationInfo, ConnectionInfo>();

        public void FindRedRats()
        {
            //only allow one find at a time
            if (!Monitor.TryEnter(searchLock))
            {
                // A caller arriving during a running scan blocks until that scan ends, then
                // returns without scanning again, so it sees the finished result instead of
                // starting a second discovery.
                Monitor.Enter(searchLock);
                Monitor.Exit(searchLock);
                return;
            }

            try
            {
                // RRUtil.FindRedRats runs once here, but the Where is deferred, so each Contains
                // and Where below re-filters its returned sequence. Only the five listed location
                // types are kept.
                var newResults = RRUtil.FindRedRats().Where(li => li is ObvaRo4XSLocationInfo || li is ObvaRo4XPortLocationInfo || li is ObvaRo3LocationInfo ||
                                                                  li is ObvaRoXUsbLocationInfo || li is ObvaRoXIpLocationInfo);

                //remove any entries that are no longer present in the new results
                foreach (var kvp in devices.Where(d => !newResults.Contains(d.Key)).ToList())
                {
                    ConnectionInfo di;
                    // Any entry absent from the scan is removed, whatever its CreationMethod.
                    // Disconnect is called only when this thread's TryRemove succeeded, so a
                    // concurrent removal cannot disconnect the same entry twice.
                    if (devices.TryRemove(kvp.Key, out di)) di.Disconnect();
                }
                //now add only those that aren't currently present
                foreach (var li in newResults.Where(r => !devices.ContainsKey(r)).ToList())
                {
                    // TryAdd leaves an entry added meanwhile by another caller in place, keeping
                    // its existing ConnectionInfo.
                    devices.TryAdd(li, new ConnectionInfo(li));
                }
            }
            finally
            {
                Monitor.Exit(searchLock);
            }
        }

        /// <summary>
        /// These views query the live dictionary lazily, so each enumeration reflects its contents
        /// at that moment.
        /// </summary>
        public IEnumerable<ConnectionInfo> RedRats => devices.Select(d => d.Value);
        public IEnumerable<ConnectionInfo> IrNetBoxes => devices.Where(d => LocationInfo.IsObvaRo4(d.Key.RRType)).Select(d => d.Value);
        public IEnumerable<ConnectionInfo> ObvaRo3s => devices.Where(d => LocationInfo.IsObvaRo3(d.Key.RRType)).Select(d => d.Value);
        public IEnumerable<ConnectionInfo> ObvaRoXs => devices.Where(d => LocationInfo.IsObvaRoX(d.Key.RRType)).Select(d => d.Value);
        public IEnumerable<ConnectionInfo> GetScannedDevices() => devices.Select(d => d.Value).Where(d => d.CreationMethod == ConnectionInfo.ConnectionCreationMethod.Scan);
        /// <summary>
        /// Covers every non-Scan method, such as the Host, Ip and Name entries created by
        /// AddObvaRoByCommand.
        /// </summary>
        public IEnumerable<ConnectionInfo> GetManuallyAddedDevices() => devices.Select(d => d.Value).Where(d => d.CreationMethod != ConnectionInfo.ConnectionCreationMethod.Scan);

        public IObvaRo3 GetObvaRoByCommand(Command command)
        {
            var di = FindConnectionInfoByCommand(command);
            // Unknown devices throw the typed NoSuchDevice failure rather than returning null.
            if (di == null) throw new GetRedRatFailedException(GetRedRatFailedException.ReasonEnum.NoSuchDevice);

            return di.GetRedRat();
        }

        public void AddObvaRoByCommand(Command command, bool irnetboxOnly)
        {
            LocationInfo li = null;
            // An IP address takes precedence over a name. With neither present, li stays null and
            // the check below throws.
            if (command.IpAddress != null) // irNetBox command
            {
                li = ObvaRo4IPStreamIO.GetLocationInfoFromIpAddress(command.IpAddress, true);
            }
            else if (!string.IsNullOrEmpty(command.Name))
            {
                // Discovery is run before resolving the name, but its result is not stored in
                // devices here.
                RRUtil.FindRedRats();
                li = RRUtil.ObvaRoNameToLocInfo(command.Name);
            }

            if (li == null) throw new Exception("A ObvaRo with the given name or IP can't be found.");
            if (irnetboxOnly && !LocationInfo.IsObvaRo4(li.RRType)) throw new Exception("An irNetBox with the given name or IP can't be found.");

            ConnectionInfo connectionInfo;
            if (command.IpAddress != null)
            {
                // The entry's label is the host string when one is given, otherwise the IP address
                // text.
                connectionInfo = command.Host != null
                    ? new ConnectionInfo(li, ConnectionInfo.ConnectionCreationMethod.Host, command.Host)
                    : new ConnectionInfo(li, ConnectionInfo.ConnectionCreationMethod.Ip, command.IpAddress.ToString());
            }
            else
            {
                connectionInfo = command.Name != null
                    ? new ConnectionInfo(li, ConnectionInfo.ConnectionCreationMethod.Name, command.Name)
                    : new ConnectionInfo(li, ConnectionInfo.ConnectionCreationMethod.Mac, IpUtils.MacAddrBytesToStr(command.MacAddress));
            }

            // If the location is already present, the existing entry is kept and nothing is logged
            // or thrown.
            if(devices.TryAdd(li, connectionInfo)) logger.Debug($"{connectionInfo} added.");
        }

        public void RemoveObvaRoByCommand(Command command, bool irnetboxOnly)
        {
            var cmdLocInfo = FindLocationInfoByCommand(command);
            if (cmdLocInfo == null) return;

            // If irnetboxOnly rejects the device, this throws before TryRemove, so the entry stays
            // in devices.
            DisconnectObvaRoByCommand(command, irnetboxOnly);
            ConnectionInfo connectionInfo;
            if (devices.TryRemove(cmdLocInfo, out connectionInfo)) logger.Debug($"{connectionInfo} removed.");
        }

        public void ConnectObvaRoByCommand(Command command, bool irnetboxOnly)
        {
            var di = FindConnectionInfoByCommand(command);
            if (di == null) throw new Exception("No ObvaRo found with " + command.ObvaRoId + ". Should it be added first?");
            if(irnetboxOnly && !LocationInfo.IsObvaRo4(di.RrLocInfo.RRType)) throw new Exception("No irNetBox found with " + command.ObvaRoId + ".");

            // The returned object is discarded; the call is made only for the connection it sets
            // up.
            di.GetRedRat();

        }

        public void DisconnectObvaRoByCommand(Command command, bool irnetboxOnly)
        {
            var connectionInfo = FindConnectionInfoByCommand(command);
            if (connectionInfo == null) throw new Exception("No ObvaRo found with " + command.ObvaRoId + ".");
            if (irnetboxOnly && !LocationInfo.IsObvaRo4(connectionInfo.RrLocInfo.RRType)) throw new Exception("No irNetBox found with " + command.ObvaRoId + ".");
            
            connectionInfo.Disconnect();
        }

        /// <summary>
        /// Used only by ResetUdpByCommand, after the connection is disconnected.
        /// </summary>
        private void DisposeObvaRoByCommand(Command command)
        {
            var di = FindConnectionInfoByCommand(command);
            if (di == null) throw new Exception("No ObvaRo found with " + command.ObvaRoId + ".");
            di.Dispose();
        }

        public void WhitelistAllRedRats() => SetAllOfTypeBlacklisted(false);
        public void BlacklistAllRedRats() => SetAllOfTypeBlacklisted(true);
        void SetAllOfTypeBlacklisted(bool value)
        {
            // Applies to every entry, whatever its device type.
            foreach (var dkv in devices) dkv.Value.IsBlacklisted = value;
        }

        //returns true if the ObvaRo was found and its value set
        public bool WhitelistObvaRoByCommand(Command command, bool irnetboxOnly) => SetObvaRoBlacklisted(command, false, irnetboxOnly);
        public bool BlacklistObvaRoByCommand(Command command, bool irnetboxOnly) => SetObvaRoBlacklisted(command, true, irnetboxOnly);
        /// <summary>
        /// Returns false both when no device matches and when irnetboxOnly filters the match out.
        /// </summary>
        private bool SetObvaRoBlacklisted(Command command, bool isBlacklisted, bool irnetboxOnly)
        {
            var connectionInfo = FindConnectionInfoByCommand(command);
            if (connectionInfo == null) return false;
            if (irnetboxOnly && !LocationInfo.IsObvaRo4(connectionInfo.RrLocInfo.RRType)) return false;
            connectionInfo.IsBlacklisted = isBlacklisted;
            return true;
        }

        private LocationInfo FindLocationInfoByCommand(Command command)
        {
            if (!string.IsNullOrEmpty(command.Name))
            {
                // Names match case-insensitively under the invariant culture, and the first match
                // wins.
                var byName = devices.Keys.FirstOrDefault(li => string.Equals(li.Name, command.Name, StringComparison.InvariantCultureIgnoreCase));
                if (byName != null) return byName;
            }
            if (command.MacAddress != null)
            {
                // Hardware and network addresses are matched only against the three networked
                // location types; USB and ObvaRo3 devices can be found by name alone.
                var byXPortMac = devices.Keys.OfType<ObvaRo4XPortLocationInfo>().FirstOrDefault(li => li.MACAddress.SequenceEqual(command.MacAddress));
                if (byXPortMac != null) return byXPortMac;
                var byXsMac = devices.Keys.OfType<ObvaRo4XSLocationInfo>().FirstOrDefault(li => li.MACAddress.SequenceEqual(command.MacAddress));
                if (byXsMac != null) return byXsMac;
                var byXMac = devices.Keys.OfType<ObvaRoXIpLocationInfo>().FirstOrDefault(li => li.MACAddress.SequenceEqual(command.MacAddress));
                if (byXMac != null) return byXMac;
            }
            if (command.IpAddress != null)
            {
                // IPAddress.Equals compares address values, so an equal address held in a
                // different object still matches.
                var byXPortIp = devices.Keys.OfType<ObvaRo4XPortLocationInfo>().FirstOrDefault(li => li.IPAddress.Equals(command.IpAddress));
                if (byXPortIp != null) return byXPortIp;
                var byXsIp = devices.Keys.OfType<ObvaRo4XSLocationInfo>().FirstOrDefault(li => li.IPAddress.Equals(command.IpAddress));
                if (byXsIp != null) return byXsIp;
                var byXIp = devices.Keys.OfType<ObvaRoXIpLocationInfo>().FirstOrDefault(li => li.IPAddress.Equals(command.IpAddress));
                if (byXIp != null) return byXIp;
            }
            return null;
        }

        public ConnectionInfo FindConnectionInfoByCommand(Command command)
        {
            var li = FindLocationInfoByCommand(command);
            // TryGetValue can still fail if the entry was removed between the key lookup and this
            // read.
            if (li == null || !devices.TryGetValue(li, out ConnectionInfo val)) return null;
            return val;
        }

        public AsyncOutputManager GetAsyncOutputManager(IObvaRo4_III rr4)
        {
            // Reads the manager from the device object itself; devices is not consulted.
            if (rr4 == null) throw new ArgumentNullException(nameof(rr4));
            return rr4.AsyncOutputManager;
        }

        public void ForgetRedRats()
        {
            // Disconnects every entry before clearing, so entries present at the call are not
            // dropped while still connected.
            Close();
            devices.Clear();
        }

        public void Close()
        {
            // Entries stay in devices and can be connected again later.
            foreach (var dkv in devices) dkv.Value.Disconnect();
        }

        public void ResetUdpByCommand(Command command)
        {
            // Disconnect throws first if no device matches. Dispose does not remove the entry, so
            // the lookup below still finds it. The cast throws InvalidCastException when the
            // location is not an ObvaRo4IpLocationInfo.
            DisconnectObvaRoByCommand(command, false);
            DisposeObvaRoByCommand(command);
            var ipLi = (ObvaRo4IpLocationInfo)FindLocationInfoByCommand(command);
            XSUdpUtil.UdpReset(ipLi.MACAddress, ipLi.IPAddress);
        }
    }
}

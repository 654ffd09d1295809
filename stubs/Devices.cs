// Stand-in for the device library: the devices are simulated. They are read from the text file
// that the environment variable OBVARO_DEVICES names, one a line: type, name, and for network
// types IP address and MAC address. A simulated output writes one line to standard output.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using ObvaRo.IR;
using ObvaRo.ObvaRo3;
using ObvaRo.ObvaRo4;
using ObvaRo.ObvaRo4.IO;
using ObvaRo.ObvaRo4.StreamIO;
using ObvaRo.ObvaRo4.StreamIO.IP;
using ObvaRo.ObvaRo4.StreamIO.X;
using ObvaRo.ObvaRo4.StreamIO.XPort;
using ObvaRo.ObvaRo4.StreamIO.XS;
using ObvaRo.Util;

namespace ObvaRo.ObvaRo4
{
    public enum ObvaRoType { ObvaRo3, IrNetBoxMK1, IrNetBoxMK2, IrNetBoxMK3, IrNetBoxMK4, ObvaRoXUsb, ObvaRoXIp }

    /// <summary>Where a device is; equal for the same device on every scan.</summary>
    public abstract record LocationInfo(string Name, ObvaRoType RRType)
    {
        private static readonly ConcurrentDictionary<LocationInfo, SimulatedObvaRo> devices = new ConcurrentDictionary<LocationInfo, SimulatedObvaRo>();

        public sealed override string ToString() => $"{RRType} '{Name}'";

        /// <summary>One device object per location, until it is disposed.</summary>
        public IObvaRo GetObvaRo() => devices.GetOrAdd(this, li =>
            IsObvaRo3(li.RRType) ? new SimulatedObvaRo(li)
            : IsObvaRoX(li.RRType) ? new ObvaRoX(li)
            : IsMKIII(li.RRType) || IsMKIV(li.RRType) ? new ObvaRo4QueuedStreamIO(li)
            : new ObvaRo4StreamIOImpl(li));

        internal void ReleaseObvaRo() => devices.TryRemove(this, out _);

        public static bool IsObvaRo3(ObvaRoType type) => type == ObvaRoType.ObvaRo3;
        public static bool IsObvaRo4(ObvaRoType type) => type >= ObvaRoType.IrNetBoxMK1 && type <= ObvaRoType.IrNetBoxMK4;
        public static bool IsObvaRoX(ObvaRoType type) => type == ObvaRoType.ObvaRoXUsb || type == ObvaRoType.ObvaRoXIp;
        public static bool IsMKIII(ObvaRoType type) => type == ObvaRoType.IrNetBoxMK3;
        public static bool IsMKIV(ObvaRoType type) => type == ObvaRoType.IrNetBoxMK4;
        public static bool IsObvaRoX_IP(ObvaRoType type) => type == ObvaRoType.ObvaRoXIp;
        public static bool IsIP(ObvaRoType type) => IsObvaRo4(type) || IsObvaRoX_IP(type);
    }

    public record DeviceInfo(string ProductName);

    public interface IObvaRo
    {
        string FirmwareVersion { get; }
        DeviceInfo DeviceInformation { get; }
        LocationInfo LocationInformation { get; }
    }

    public interface IObvaRo4 : IObvaRo3
    {
        void Connect();
        void Disconnect();
        bool IsConnected();
        void LockRR4();
        void ReleaseRR4();
        void SetAllIROutputsEnabled(bool enabled);
        OutputList EnabledIROutputs { get; set; }
    }

    public interface IObvaRo4_III : IObvaRo4
    {
        void ResetDevice(bool factoryDefaults);
        AsyncOutputManager AsyncOutputManager { get; }
    }

    public record OutputPort(int PortNumber, int PowerLevel)
    {
        public override string ToString() => $"{PortNumber}:{PowerLevel}";
    }

    public class OutputList : List<OutputPort>
    {
        public override string ToString() => string.Join(",", this);
    }
}

namespace ObvaRo.ObvaRo3
{
    public interface IObvaRo3 : IObvaRo
    {
        void OutputModulatedSignal(IRPacket signal);
    }

    public record ObvaRo3LocationInfo(string Name) : LocationInfo(Name, ObvaRoType.ObvaRo3);

    /// <summary>A simulated USB unit, and the base of the other simulated devices.</summary>
    public class SimulatedObvaRo : IObvaRo3, IDisposable
    {
        public SimulatedObvaRo(LocationInfo location) => LocationInformation = location;

        public LocationInfo LocationInformation { get; }
        public string FirmwareVersion => "1.0 (simulated)";
        public DeviceInfo DeviceInformation => new DeviceInfo(LocationInformation.RRType.ToString());

        public virtual void OutputModulatedSignal(IRPacket signal) => Output(signal, null);

        public virtual void Output(IRPacket signal, OutputList outputs) =>
            Console.WriteLine($"{LocationInformation.Name}: {signal.Name ?? "data"} repeats {((ModulatedSignal)signal).NoRepeats} outputs [{outputs}]");

        public void Dispose() => LocationInformation.ReleaseObvaRo();
    }
}

namespace ObvaRo.ObvaRo4.IO
{
    public record AsyncOutputResult(Exception Error);

    /// <summary>Outputs a device's queued signals in order on another thread.</summary>
    public class AsyncOutputManager
    {
        private readonly SimulatedObvaRo device;
        private Task queue = Task.CompletedTask;

        public AsyncOutputManager(SimulatedObvaRo device) => this.device = device;

        public void QueueSignal(IRPacket signal, OutputList outputs, Action<AsyncOutputResult> callback)
        {
            lock (this)
            {
                queue = queue.ContinueWith(_ =>
                {
                    Exception error = null;
                    try { device.Output(signal, outputs); }
                    catch (Exception ex) { error = ex; }
                    callback(new AsyncOutputResult(error));
                }, TaskScheduler.Default);
            }
        }
    }
}

namespace ObvaRo.ObvaRo4.StreamIO
{
    public enum ConnectionStatus { CONNECTED, DISCONNECTED, RECONNECTING }

    public class ConnStateChangedEventArgs(ConnectionStatus connectionState) : EventArgs
    {
        public ConnectionStatus ConnectionState => connectionState;
    }

    /// <summary>A simulated networked unit that outputs synchronously (irNetBox MK-I, MK-II).</summary>
    public class ObvaRo4StreamIOImpl : SimulatedObvaRo, IObvaRo4
    {
        private readonly object rr4Lock = new object();
        private bool connected;

        public ObvaRo4StreamIOImpl(LocationInfo location) : base(location) { }

        public event EventHandler ConnStateChanged;

        public OutputList EnabledIROutputs { get; set; } = new OutputList();

        public bool IsConnected() => connected;
        public void Connect() => SetConnected(true);
        public void Disconnect() => SetConnected(false);

        private void SetConnected(bool value)
        {
            if (connected == value)
                return;
            connected = value;
            ConnStateChanged?.Invoke(this, new ConnStateChangedEventArgs(value ? ConnectionStatus.CONNECTED : ConnectionStatus.DISCONNECTED));
        }

        public void LockRR4() => Monitor.Enter(rr4Lock);
        public void ReleaseRR4() => Monitor.Exit(rr4Lock);

        public void SetAllIROutputsEnabled(bool enabled)
        {
            EnabledIROutputs = new OutputList();
            if (enabled)
                EnabledIROutputs.AddRange(Enumerable.Range(1, 16).Select(port => new OutputPort(port, 33)));
        }

        public override void OutputModulatedSignal(IRPacket signal) => Output(signal, EnabledIROutputs);

        public override void Output(IRPacket signal, OutputList outputs)
        {
            if (!connected)
                throw new InvalidOperationException($"{LocationInformation.Name} is not connected.");
            base.Output(signal, outputs);
        }
    }

    /// <summary>A simulated unit with queued output and reset (irNetBox MK-III, MK-IV, X).</summary>
    public class ObvaRo4QueuedStreamIO : ObvaRo4StreamIOImpl, IObvaRo4_III
    {
        public ObvaRo4QueuedStreamIO(LocationInfo location) : base(location) => AsyncOutputManager = new AsyncOutputManager(this);

        public AsyncOutputManager AsyncOutputManager { get; }

        public void ResetDevice(bool factoryDefaults) => Disconnect();
    }
}

namespace ObvaRo.ObvaRo4.StreamIO.IP
{
    public abstract record ObvaRo4IpLocationInfo(string Name, ObvaRoType RRType, IPAddress IPAddress, string Mac) : LocationInfo(Name, RRType)
    {
        public byte[] MACAddress => IpUtils.StrToMacAddrBytes(Mac);
    }

    public static class IpUtils
    {
        public static byte[] StrToMacAddrBytes(string mac) => PhysicalAddress.Parse(mac).GetAddressBytes();
        public static string MacAddrBytesToStr(byte[] mac) => BitConverter.ToString(mac).Replace('-', ':');
    }

    public static class ObvaRo4IPStreamIO
    {
        /// <summary>The listed network device at that address, else null.</summary>
        public static LocationInfo GetLocationInfoFromIpAddress(IPAddress ipAddress, bool rescan) =>
            RRUtil.FindRedRats().OfType<ObvaRo4IpLocationInfo>().FirstOrDefault(li => li.IPAddress.Equals(ipAddress));
    }
}

namespace ObvaRo.ObvaRo4.StreamIO.X
{
    public record ObvaRoXUsbLocationInfo(string Name) : LocationInfo(Name, ObvaRoType.ObvaRoXUsb);

    public record ObvaRoXIpLocationInfo(string Name, IPAddress IPAddress, string Mac) : ObvaRo4IpLocationInfo(Name, ObvaRoType.ObvaRoXIp, IPAddress, Mac);

    public class ObvaRoX : ObvaRo4QueuedStreamIO
    {
        public ObvaRoX(LocationInfo location) : base(location) { }

        public static ObvaRoX GetInstance(LocationInfo location) => location.GetObvaRo() as ObvaRoX;
    }
}

namespace ObvaRo.ObvaRo4.StreamIO.XPort
{
    public record ObvaRo4XPortLocationInfo(string Name, ObvaRoType RRType, IPAddress IPAddress, string Mac) : ObvaRo4IpLocationInfo(Name, RRType, IPAddress, Mac);

    /// <summary>The network node of an irNetBox MK-III; resetting it drops the connection.</summary>
    public class NodeSetup
    {
        private readonly ObvaRo4XPortLocationInfo location;

        public NodeSetup(ObvaRo4XPortLocationInfo location) => this.location = location;

        public void GetSetupData() { } // A simulated node has no settings to read.

        public void ResetNode() => ((IObvaRo4)location.GetObvaRo()).Disconnect();
    }
}

namespace ObvaRo.ObvaRo4.StreamIO.XS
{
    public record ObvaRo4XSLocationInfo(string Name, IPAddress IPAddress, string Mac) : ObvaRo4IpLocationInfo(Name, ObvaRoType.IrNetBoxMK4, IPAddress, Mac);

    public static class XSUdpUtil
    {
        /// <summary>Restarts the network interface of the listed device with that MAC and IP address.</summary>
        public static void UdpReset(byte[] macAddress, IPAddress ipAddress) =>
            ((IObvaRo4)RRUtil.FindRedRats().OfType<ObvaRo4IpLocationInfo>()
                .First(li => li.IPAddress.Equals(ipAddress) && li.MACAddress.SequenceEqual(macAddress)).GetObvaRo()).Disconnect();
    }
}

namespace ObvaRo.Util
{
    public static class RRUtil
    {
        public static LocationInfo[] FindRedRats()
        {
            var file = Environment.GetEnvironmentVariable("OBVARO_DEVICES");
            if (string.IsNullOrEmpty(file))
                return new LocationInfo[0];
            return File.ReadAllLines(file)
                .Select(line => line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
                .Where(parts => parts.Length > 0 && !parts[0].StartsWith("#"))
                .Select(ToLocationInfo).ToArray();
        }

        public static LocationInfo ObvaRoNameToLocInfo(string name) =>
            FindRedRats().FirstOrDefault(li => string.Equals(li.Name, name, StringComparison.OrdinalIgnoreCase));

        private static LocationInfo ToLocationInfo(string[] parts)
        {
            var type = Enum.Parse<ObvaRoType>(parts[0], true);
            return type switch
            {
                ObvaRoType.ObvaRo3 => new ObvaRo3LocationInfo(parts[1]),
                ObvaRoType.ObvaRoXUsb => new ObvaRoXUsbLocationInfo(parts[1]),
                ObvaRoType.ObvaRoXIp => new ObvaRoXIpLocationInfo(parts[1], IPAddress.Parse(parts[2]), parts[3]),
                ObvaRoType.IrNetBoxMK4 => new ObvaRo4XSLocationInfo(parts[1], IPAddress.Parse(parts[2]), parts[3]),
                _ => new ObvaRo4XPortLocationInfo(parts[1], type, IPAddress.Parse(parts[2]), parts[3])
            };
        }
    }
}

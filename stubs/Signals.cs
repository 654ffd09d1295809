// Stand-in for the device library: the signal data types, the two signal file formats and the
// hex data block (layout in the README). The devices themselves are simulated (Devices.cs).
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using ObvaRo.AVDeviceMngmt;
using ObvaRo.IR;
using ObvaRo.ObvaRo4.StreamIO.XPort;

namespace ObvaRo.IR
{
    public class IRPacket
    {
        public string Name { get; set; }
    }

    /// <summary>
    /// Carrier frequency (Hz), a table of pulse and space lengths (ms) and one index into it per
    /// pulse or space; sent once and then NoRepeats more times, IntraSigPause (ms) apart.
    /// </summary>
    public class ModulatedSignal : IRPacket
    {
        public double ModulationFreq { get; set; }
        public double[] Lengths { get; set; }
        public byte[] SigData { get; set; }
        public int NoRepeats { get; set; }
        public double IntraSigPause { get; set; }

        private double SingleLength => SigData.Sum(i => Lengths[i]);

        public static ModulatedSignal CreateSignalOfRepeatCount(IRPacket signal, int repeatCount)
        {
            var copy = (ModulatedSignal)((ModulatedSignal)signal).MemberwiseClone();
            copy.NoRepeats = repeatCount;
            return copy;
        }

        /// <summary>The fewest repeats whose whole sending lasts at least duration ms.</summary>
        public static ModulatedSignal CreateSignalOfDuration(IRPacket signal, int duration)
        {
            var sig = (ModulatedSignal)signal;
            var repeats = Math.Ceiling((duration - sig.SingleLength) / (sig.IntraSigPause + sig.SingleLength));
            return CreateSignalOfRepeatCount(sig, (int)Math.Max(0, repeats));
        }
    }
}

namespace ObvaRo.AVDeviceMngmt
{
    public class AVDeviceDB
    {
        public List<AVDevice> AVDevices { get; set; } = new List<AVDevice>();

        public List<string> GetAVDeviceNames() => AVDevices.Select(d => d.Name).ToList();

        public AVDevice GetAVDevice(string name) => AVDevices.FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase));

        public void AddAVDevice(AVDevice device) => AVDevices.Add(device);
    }

    public class AVDevice
    {
        public string Name { get; set; }
        public List<ModulatedSignal> Signals { get; set; } = new List<ModulatedSignal>();

        public List<string> GetSignalNames() => Signals.Select(s => s.Name).ToList();

        public IRPacket GetSignal(string name) => Signals.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>A signal of the same name is replaced when overwrite is set, else kept.</summary>
        public void AddSignal(ModulatedSignal signal, bool overwrite)
        {
            var index = Signals.FindIndex(s => string.Equals(s.Name, signal.Name, StringComparison.OrdinalIgnoreCase));
            if (index < 0)
                Signals.Add(signal);
            else if (overwrite)
                Signals[index] = signal;
        }
    }
}

namespace ObvaRo.Util
{
    public class GenericXmlSerializer<T>
    {
        public bool Successful { get; private set; }
        public T Object { get; private set; }

        public static GenericXmlSerializer<T> FromFile(string file)
        {
            try
            {
                using var stream = File.OpenRead(file);
                return new GenericXmlSerializer<T> { Object = (T)new XmlSerializer(typeof(T)).Deserialize(stream), Successful = true };
            }
            catch (Exception)
            {
                return new GenericXmlSerializer<T>();
            }
        }
    }

    public static class FileUtils
    {
        /// <summary>
        /// A plain text signal file: the dataset takes the file's name, and each line holds a signal
        /// name, then whitespace and its hex data block; lines starting with # are comments.
        /// </summary>
        public static AVDevice LoadirNetBoxFormatFile(string filePath)
        {
            var device = new AVDevice { Name = Path.GetFileNameWithoutExtension(filePath) };
            foreach (var line in File.ReadAllLines(filePath).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")))
            {
                var cut = line.LastIndexOfAny(new[] { ' ', '\t' });
                if (cut < 0)
                    throw new FormatException($"No data block after the signal name in '{line}' of {filePath}");
                var signal = ObvaRo4XPort.DataBlockToModulatedSignal(line.Substring(cut + 1), byte.MaxValue);
                signal.Name = line.Substring(0, cut).Trim();
                device.AddSignal(signal, true);
            }
            return device;
        }
    }
}

namespace ObvaRo.ObvaRo4.StreamIO.XPort
{
    public static class ObvaRo4XPort
    {
        /// <summary>
        /// Hex bytes: frequency in Hz (4 bytes, big-endian), the number of lengths (1 byte), each
        /// length in µs (2 bytes, big-endian), then one byte per pulse or space: its length's index.
        /// </summary>
        public static ModulatedSignal DataBlockToModulatedSignal(string dataBlock, int maxLengths)
        {
            var bytes = Convert.FromHexString(dataBlock.Trim());
            if (bytes.Length < 5 || bytes.Length < 5 + 2 * bytes[4])
                throw new FormatException("Data block is too short for its frequency and lengths.");
            var lengthCount = bytes[4];
            if (lengthCount > maxLengths)
                throw new FormatException($"Data block has {lengthCount} lengths, more than the maximum of {maxLengths}.");
            var sigData = bytes.Skip(5 + 2 * lengthCount).ToArray();
            if (sigData.Any(i => i >= lengthCount))
                throw new FormatException($"Data block has an index of {sigData.Max()}, past its {lengthCount} lengths.");
            return new ModulatedSignal
            {
                ModulationFreq = BinaryPrimitives.ReadUInt32BigEndian(bytes),
                Lengths = Enumerable.Range(0, lengthCount).Select(i => BinaryPrimitives.ReadUInt16BigEndian(bytes.AsSpan(5 + 2 * i)) / 1000.0).ToArray(),
                SigData = sigData
            };
        }
    }
}

/*
 * Holds the currently loaded IR signal database and answers lookups by device and signal name,
 * loading or merging files on request. Every access to the database goes through signalDbLock, so
 * a load from one command and a lookup from another do not overlap. Name lookups ignore case, and
 * queries return empty or null results when no data is loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObvaRo.IR;
using ObvaRo.AVDeviceMngmt;
using NLog;
using ObvaRo.Util;

namespace ObvaRo.BrimeFen
{
    public class SignalDbService
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly object signalDbLock = new object();
        private AVDeviceDB signalDb;

        public void InitialLoadSignalsFromFiles(string[] signalFiles)
        {
            var loader = new SignalLoader();

            lock (this.signalDbLock)
            {
                // Replaces the whole database, and the result is null if no file could be loaded.
                this.signalDb = loader.LoadMultipleFiles(signalFiles);
            }
        }

        public void LoadSignalsFromFile(string filename, bool clearCurrentData = true)
        {
            var loader = new SignalLoader();

            lock (this.signalDbLock)
            {
                var newDb = loader.LoadFile(filename);

                // The first load replaces the data even when a merge was asked for, and a null
                // result from the loader keeps the old data. Otherwise the file's devices are
                // merged in with overwrite on, so signals in the new file replace same-named ones.
                if (clearCurrentData || this.signalDb == null)
                {
                    if (newDb != null)
                    {
                        if (this.signalDb != null)
                        {
                            logger.Debug("All previous IR signal data has been cleared.");
                        }
                        this.signalDb = newDb;
                    }
                }
                else
                {
                    // Merge databases
                    loader.MergeSignalDatabases(this.signalDb, newDb, true);
                }
            }
        }

        public bool HaveSignalData
        {
            get
            {
                lock (this.signalDbLock)
                {
                    // Data counts as present only if at least one device is loaded.
                    return this.signalDb != null && this.signalDb.AVDevices.Any();
                }
            }
        }

        public bool HaveDevice(string deviceName)
        {
            if (!this.HaveSignalData) { return false; }

            lock (this.signalDbLock)
            {
                return this.signalDb.GetAVDeviceNames().Any(s => s.Equals(deviceName, StringComparison.InvariantCultureIgnoreCase));
            }
        }

        public IList<string> GetDeviceNames()
        {
            if (!this.HaveSignalData) { return new List<string>(); }
            lock (this.signalDbLock)
            {
                return this.signalDb.GetAVDeviceNames();
            }
        }

        public IList<string> GetSignalNamesInDevice(string deviceName)
        {
            // Returns null when no data is loaded or the dataset is unknown, and callers report
            // that as a missing dataset.
            if (!this.HaveSignalData) { return null; }
            lock (this.signalDbLock)
            {
                var device = this.GetDeviceCaseNameInvariant(deviceName);
                return device?.GetSignalNames();
            }
        }

        public IRPacket GetSignal(string deviceName, string signalName)
        {
            if (!this.HaveSignalData) { return null; }
            lock (this.signalDbLock)
            {
                var device = this.GetDeviceCaseNameInvariant(deviceName);
                if (device == null) { return null; }

                return device.GetSignal(signalName);
            }
        }

        /// <summary>
        /// Callers must hold signalDbLock and must have checked HaveSignalData, since signalDb is
        /// read here without a null check. The first name that matches without case wins.
        /// </summary>
        private AVDevice GetDeviceCaseNameInvariant(string deviceName)
        {
            return this.signalDb.AVDevices.FirstOrDefault(d => d.Name.Equals(deviceName, StringComparison.InvariantCultureIgnoreCase));
        }
    }
}

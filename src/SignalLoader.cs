/*
 * Reads signal database files into AVDeviceDB objects, choosing the reader by file extension: xml
 * files are deserialised, and each txt file is read as a single device. LoadMultipleFiles builds
 * one database from many files, logging and skipping any that fail, while LoadFile handles one
 * file and throws on failure. MergeSignalDatabases combines databases either by rejecting repeated
 * device names or by overwriting their signals.
 */
using System;
using System.Collections.Generic;
using NLog;
using ObvaRo.AVDeviceMngmt;
using ObvaRo.Util;

namespace ObvaRo.BrimeFen
{
    public class SignalLoader
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public AVDeviceDB LoadMultipleFiles(string[] fileNames)
        {
            var xmlFileNames = new List<string>();
            var irNetBoxFormatFilenames = new List<string>();
            // Files are sorted by extension first, so all xml files load before any txt file.
            // Files with other extensions are logged and ignored.
            foreach (var fileName in fileNames)
            {
                var ext = this.GetLoweredFileExtension(fileName);

                if (ext == "xml")
                {
                    xmlFileNames.Add(fileName);
                }
                else if (ext == "txt")
                {
                    irNetBoxFormatFilenames.Add(fileName);
                }
                else
                {
                    this.RaiseLoadError("Ignoring signal database file: " + fileName);
                }
            }

            // Load XML files first
            AVDeviceDB masterDb = null;
            foreach (var fileName in xmlFileNames)
            {
                try
                {
                    var db = this.LoadXMLFile(fileName);

                    // The master database is created only when a file loads, so the result stays
                    // null when the list is empty or every file fails.
                    if (masterDb == null)
                    {
                        // First one loaded - create the object
                        masterDb = new AVDeviceDB();
                    }
                    // Merging here does not overwrite, so a device name seen again in a later file
                    // is rejected and the earlier file's device is kept. As a result, xml devices
                    // win over txt devices with the same name.
                    this.MergeSignalDatabases(masterDb, db);
                }
                catch (Exception ex)
                {
                    // A failing file is logged, and loading moves on to the next one.
                    RaiseLoadError(ex.Message);
                }
            }
            // Then irNetbox text formatted files
            foreach (var fileName in irNetBoxFormatFilenames)
            {
                try
                {
                    var db = this.LoadirNetBoxFormatFile(fileName);

                    if (masterDb == null)
                    {
                        // First one loaded - create the object
                        masterDb = new AVDeviceDB();
                    }
                    this.MergeSignalDatabases(masterDb, db);
                }
                catch (Exception ex)
                {
                    RaiseLoadError(ex.Message);
                }
            }

            return masterDb;
        }

        /// <summary>
        /// Unlike LoadMultipleFiles, this throws to the caller on an unrecognised extension or a
        /// failed read.
        /// </summary>
        public AVDeviceDB LoadFile(string filename)
        {
            var ext = this.GetLoweredFileExtension(filename);

            if (ext == "xml")
            {
                return this.LoadXMLFile(filename);
            }
            if (ext == "txt")
            {
                return this.LoadirNetBoxFormatFile(filename);
            }

            // Not recognised
            throw new Exception("Ignoring signal database file: " + filename);
        }

        public void MergeSignalDatabases(AVDeviceDB masterDb, AVDeviceDB thisDb, bool overwrite = false)
        {
            // A null source leaves masterDb unchanged, and masterDb itself must not be null.
            if (thisDb == null) { return; } // Nothing to merge
            foreach (var device in thisDb.AVDevices)
            {
                var existingDevice = masterDb.GetAVDevice(device.Name);
                if (existingDevice == null)
                {
                    masterDb.AddAVDevice(device);
                }
                else
                {
                    // With overwrite on, each signal of a repeated device is added through
                    // AddSignal with the flag. Without it, the whole device is skipped and only an
                    // error is logged.
                    if (overwrite)
                    {
                        foreach (var signal in device.Signals)
                        {
                            existingDevice.AddSignal(signal, overwrite);
                        }
                    }
                    else
                    {
                        this.RaiseLoadError($"Failed to add device {device.Name} because it has already been loaded");
                    }
                }
            }
        }

        private AVDeviceDB LoadXMLFile(string file)
        {
            var deserializationResult = GenericXmlSerializer<AVDeviceDB>.FromFile(file);
            // An unsuccessful deserialisation throws; LoadMultipleFiles catches that, and LoadFile
            // passes it on.
            if (deserializationResult.Successful)
            {
                logger.Debug("Loaded signal data from file: " + file);
                return deserializationResult.Object;
            }
            throw new Exception("Failed to load " + file);
        }

        public AVDeviceDB LoadirNetBoxFormatFile(string filePath)
        {
            var dev = FileUtils.LoadirNetBoxFormatFile(filePath);

            logger.Debug("Loaded signal data from file: " + filePath);
            // The single device read from the file is wrapped in a new database so it can be
            // merged like an xml result.
            var db = new AVDeviceDB();
            db.AddAVDevice(dev);
            return db;
        }

        private void RaiseLoadError(string message)
        {
            // Only logs and never throws, so callers carry on after a load problem.
            logger.Error(message);
        }

        private string GetLoweredFileExtension(string fileName)
        {
            var extensionPos = fileName.LastIndexOf('.');
            // The extension is the text after the last dot, in lower case: Signals.XML gives xml,
            // while noext and file. both give an empty string and so match no reader.
            if (extensionPos < 0 || extensionPos == fileName.Length - 1)
            {
                // Either no extension or "." is final character
                return string.Empty;
            }

            return fileName.Substring(extensionPos + 1).ToLower();
        }
    }
}

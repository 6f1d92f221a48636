// Stand-in for the maker's AppleHelper (MobileConnector.Helpers), which reaches real devices and
// cannot be had here. Each device is a folder under IDEVICE_STUB_DIR named by its UDID, holding
// Device.plist (ConnectionType, Values, DiskUsage, Applications, BackupPassword), AFC/ and Backup/.
// Changes a device makes are written back to its Device.plist as XML.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Claunia.PropertyList;
using MobileConnector.Apple.AFC;
using MobileConnector.Apple.Enums;
using MobileConnector.Apple.USBMUXD;
using Newtonsoft.Json.Linq;
using SharedUtilities;

namespace MobileConnector.Helpers
{
    public class AppleHelper
    {
        readonly ProgressTracker _progressTracker;
        readonly List<Tuple<string, DateTime>> _afcDirectoryTimes = new List<Tuple<string, DateTime>>();

        public USBMUXDDeviceHandler TargetDevice { get; set; }
        public string TargetDeviceUDID { get; set; }
        public string EncryptionKey { get; set; }
        public string BackupOutputDirectoryPath { get; set; }
        public string PairRecordsDirectoryPath { get; set; }
        public string AFCoutputFilePrefix => $"{TargetDevice?.SerialNumber}-AFC";

        public AppleHelper(SynchronizationContext synchronizationContext, ProgressTracker progressTracker)
            : this(synchronizationContext, null, progressTracker) { }

        public AppleHelper(SynchronizationContext synchronizationContext, string outputDirectoryPath, ProgressTracker progressTracker)
        {
            BackupOutputDirectoryPath = outputDirectoryPath;
            _progressTracker = progressTracker;
        }

        static string DeviceFolder(string udid) => Path.Combine(Environment.GetEnvironmentVariable("IDEVICE_STUB_DIR") ?? "", udid ?? "");

        static NSDictionary LoadDevice(string udid)
        {
            string path = Path.Combine(DeviceFolder(udid), "Device.plist");
            return File.Exists(path) ? PropertyListParser.Parse(new FileInfo(path)) as NSDictionary : null;
        }

        static void SaveDevice(string udid, NSDictionary device) =>
            PropertyListParser.SaveAsXml(device, new FileInfo(Path.Combine(DeviceFolder(udid), "Device.plist")));

        static NSDictionary Values(NSDictionary device)
        {
            if (!device.ContainsKey("Values"))
                device["Values"] = new NSDictionary();

            return (NSDictionary)device["Values"];
        }

        public IEnumerable<USBMUXDDeviceHandler> TryListDevices()
        {
            string root = Environment.GetEnvironmentVariable("IDEVICE_STUB_DIR");
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
                return new List<USBMUXDDeviceHandler>();

            List<USBMUXDDeviceHandler> devices = new List<USBMUXDDeviceHandler>();

            foreach (string folder in Directory.GetDirectories(root).OrderBy(x => x))
            {
                string udid = Path.GetFileName(folder);
                NSDictionary device = LoadDevice(udid);
                if (device == null)
                    continue;

                NSDictionary values = Values(device);
                string Value(string key) => values.TryGetValue(key, out NSObject value) ? value.ToString() : null;

                devices.Add(new USBMUXDDeviceHandler
                {
                    SerialNumber = udid,
                    ConnectionType = device.TryGetValue("ConnectionType", out NSObject medium) && medium.ToString() == "Network" ? ConnectionMedium.Network : ConnectionMedium.Usb,
                    DeviceClass = Value("DeviceClass"),
                    DeviceName = Value("DeviceName"),
                    DieID = Value("DieID"),
                    ProductName = Value("ProductName"),
                    ProductType = Value("ProductType"),
                    HumanReadableProductVersionString = Value("HumanReadableProductVersionString"),
                });
            }

            return devices;
        }

        public List<Tuple<string, NSObject>> TryQueryInfoDomainsRaw(USBMUXDDeviceHandler device)
        {
            NSDictionary loaded = LoadDevice(device?.SerialNumber);
            return loaded == null ? new List<Tuple<string, NSObject>>() : Values(loaded).Select(x => Tuple.Create(x.Key, x.Value)).ToList();
        }

        public Dictionary<string, JToken> TryGetDiskUsageInformation(USBMUXDDeviceHandler device)
        {
            Dictionary<string, JToken> result = new Dictionary<string, JToken>();

            if (LoadDevice(device?.SerialNumber)?.ObjectForKey("DiskUsage") is NSDictionary diskUsage)
                foreach (KeyValuePair<string, NSObject> entry in diskUsage)
                    result[entry.Key] = JToken.FromObject(entry.Value.ToObject());

            return result;
        }

        public List<NSDictionary> TryGetinstalledApplicationInformation(USBMUXDDeviceHandler device)
        {
            if (LoadDevice(device?.SerialNumber)?.ObjectForKey("Applications") is NSArray applications)
                return applications.OfType<NSDictionary>().ToList();

            return new List<NSDictionary>();
        }

        public bool TryCheckDeviceBackupEncryptionStatus(ref bool isEnabled)
        {
            NSDictionary device = LoadDevice(TargetDevice?.SerialNumber);
            if (device == null)
                return false;

            isEnabled = WillEncrypt(device);
            return true;
        }

        static bool WillEncrypt(NSDictionary device) => Values(device).ObjectForKey("WillEncrypt") is NSNumber willEncrypt && willEncrypt.ToBool();

        public bool TryEnableEncryption(ref string error)
        {
            NSDictionary device = LoadDevice(TargetDevice?.SerialNumber);

            if (device == null)
                error = "No target device is attached";
            else if (string.IsNullOrEmpty(EncryptionKey))
                error = "No encryption key was given";
            else if (WillEncrypt(device))
                error = "Backup encryption is already enabled";
            else
            {
                Values(device)["WillEncrypt"] = new NSNumber(true);
                device["BackupPassword"] = new NSString(EncryptionKey);
                SaveDevice(TargetDevice.SerialNumber, device);
                return true;
            }

            return false;
        }

        public bool TryDisableEncryption(ref string error)
        {
            NSDictionary device = LoadDevice(TargetDevice?.SerialNumber);

            if (device == null)
                error = "No target device is attached";
            else if (!WillEncrypt(device))
                error = "Backup encryption is not enabled";
            else if (device.ObjectForKey("BackupPassword")?.ToString() != EncryptionKey)
                error = "The password is incorrect";
            else
            {
                Values(device)["WillEncrypt"] = new NSNumber(false);
                device.Remove("BackupPassword");
                SaveDevice(TargetDevice.SerialNumber, device);
                return true;
            }

            return false;
        }

        public bool TryEnableWifiBackups(USBMUXDDeviceHandler device) => TrySetWifiBackups(device, true);

        public bool TryDisableWifiBackups(USBMUXDDeviceHandler device) => TrySetWifiBackups(device, false);

        static bool TrySetWifiBackups(USBMUXDDeviceHandler device, bool enabled)
        {
            NSDictionary loaded = LoadDevice(device?.SerialNumber);
            if (loaded == null)
                return false;

            Values(loaded)["EnableWifiConnections"] = new NSNumber(enabled);
            SaveDevice(device.SerialNumber, loaded);
            return true;
        }

        /// <summary>
        /// Copies every file of the device's AFC/ to &lt;outputDirectoryPath&gt;/&lt;AFCoutputFilePrefix&gt;/&lt;path&gt;
        /// with the device's file times; gives the top-level entries with their Children.
        /// </summary>
        public bool TryBrowseAFC(USBMUXDDeviceHandler device, out List<AFCFileInfoHandler> entries, string outputDirectoryPath)
        {
            entries = new List<AFCFileInfoHandler>();
            _afcDirectoryTimes.Clear();

            DirectoryInfo afcRoot = new DirectoryInfo(Path.Combine(DeviceFolder(device?.SerialNumber), "AFC"));
            if (device == null || !afcRoot.Exists)
                return false;

            entries = BrowseAFCDirectory(afcRoot, "", Path.Combine(outputDirectoryPath, AFCoutputFilePrefix));
            return entries.Any();
        }

        List<AFCFileInfoHandler> BrowseAFCDirectory(DirectoryInfo directory, string relativePath, string outputPath)
        {
            List<AFCFileInfoHandler> entries = new List<AFCFileInfoHandler>();

            foreach (FileSystemInfo item in directory.EnumerateFileSystemInfos())
            {
                AFCFileInfoHandler entry = new AFCFileInfoHandler
                {
                    Path = relativePath == "" ? item.Name : $"{relativePath}/{item.Name}",
                    IsDirectory = item is DirectoryInfo,
                    CreationTimestamp = item.CreationTime,
                    ModifiedTimestamp = item.LastWriteTime,
                };
                string itemOutputPath = Path.Combine(outputPath, item.Name);

                if (item is DirectoryInfo subDirectory)
                {
                    Directory.CreateDirectory(itemOutputPath);
                    entry.Children = BrowseAFCDirectory(subDirectory, entry.Path, itemOutputPath);
                    _afcDirectoryTimes.Add(Tuple.Create(itemOutputPath, item.LastWriteTime));
                }
                else
                {
                    entry.Size = ((FileInfo)item).Length;
                    Directory.CreateDirectory(outputPath);
                    File.Copy(item.FullName, itemOutputPath, true);
                    File.SetLastWriteTime(itemOutputPath, item.LastWriteTime);
                }

                entries.Add(entry);
            }

            return entries;
        }

        /// <summary>Gives the folders copied by TryBrowseAFC the device's folder times.</summary>
        public bool TryUpdateAFCDirectoryTimestamps()
        {
            foreach (Tuple<string, DateTime> directory in _afcDirectoryTimes)
                Directory.SetLastWriteTime(directory.Item1, directory.Item2);

            return _afcDirectoryTimes.Any();
        }

        /// <summary>Copies the target's Backup/ to &lt;BackupOutputDirectoryPath&gt;/&lt;UDID&gt;.</summary>
        public bool TryCreateBackupInternal()
        {
            string source = Path.Combine(DeviceFolder(TargetDevice?.SerialNumber), "Backup");

            if (TargetDevice == null || !Directory.Exists(source))
            {
                Console.WriteLine($"Cannot create backup, the device '{TargetDevice?.SerialNumber ?? TargetDeviceUDID}' or its backup is not available");
                return false;
            }

            string destination = Path.Combine(BackupOutputDirectoryPath, TargetDevice.SerialNumber);

            foreach (string file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(destination, Path.GetRelativePath(source, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target, true);
            }

            _progressTracker?.UpdateProgress("BackupDirectoryPath", destination);
            return true;
        }

        /// <summary>True when the device named by TargetDeviceUDID is attached.</summary>
        public bool TryKeepDeviceAwake() => TryListDevices().Any(x => x.SerialNumber == TargetDeviceUDID);
    }
}

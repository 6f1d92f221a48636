/*
 * Bridges external command-line tools and an AppleHelper that talks over USBMUXD, turning their
 * output into JSON for device listing, device details, Wi-Fi backup toggling and backup creation
 * or encryption. TryRunProcess is the shared path for the tools: it starts an executable lazily
 * and yields its standard output line by line, and callers match those lines against regexes.
 * TryListDevices merges idevice_id results with USBMUXD results, deduplicated by ID. The Disk,
 * application and info-domain methods fill a caller-supplied JObject in place. Methods that use
 * USBMUXD each build their own AppleHelper, and all methods share only the static logger.
 */
using Claunia.PropertyList;
using MobileConnector;
using MobileConnector.Apple.Enums;
using MobileConnector.Apple.USBMUXD;
using MobileConnector.Helpers;
using Newtonsoft.Json.Linq;
using SharedUtilities;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace LibMobileDeviceInterop
{
    /// <summary>
    ///     idevice_id.exe is required for this service to function, and is expected to be in the same directory as WindowsUSBMUXDClient.exe
    /// </summary>
    internal class InterOp
    {
        /// <summary>
        /// Static, so a single logger instance serves every static method in this class.
        /// </summary>
        private static SimpleLogger _logger = new SimpleLogger();

        #region Patterns

        /// <summary>
        /// Group 1 captures the mode word, e.g. "Full backup mode." gives "Full".
        /// </summary>
        private static readonly string _backupModePattern = @"^(Full|Incremental) backup mode.$";
        /// <summary>
        /// Example "[=====     ] 45% (12.3 MB/20.0 MB)" gives group 1 "45%" (sign included), group
        /// 2 "12.3 MB" and group 3 "20.0 MB"; the lazy fraction digits backtrack until the unit
        /// word is followed by the slash.
        /// </summary>
        private static readonly string _individualFileBackupProgressPattern = @"^\[[= ]*\]\s*(\d+\%)\s*\((\d+\.?\d*?\s*\w+)\/(\d+\.?\d*\s*\w+)\)";
        /// <summary>
        /// Example "[==========] 100% Finished" gives group 1 "100", without the percent sign,
        /// unlike the per-file pattern.
        /// </summary>
        private static readonly string _overallBackupProgressPattern = @"^\[=*\s*\]\s*(\d+)\%\s*Finished$";
        /// <summary>
        /// Matches any line that starts with "ErrorCode", whatever follows.
        /// </summary>
        private static readonly string _errorCodePattern = @"^ErrorCode.*$";
        /// <summary>
        /// Used with RegexOptions.IgnoreCase, so "Error: ..." and "ERROR" both count as errors.
        /// </summary>
        private static readonly string _errorPattern = @"^error";

        #endregion Patterns

        #region Devices

        /// <summary>
        /// Using idevice_id.exe we can gather a list of basic device information, the appending the 
        /// results from the USBMUXD.
        /// </summary>
        /// <param name="devices"></param>
        /// <returns></returns>
        public static bool TryListDevices(out JObject devices, List<string> includeIDList = null)
        {
            #region Normalise Parameters

            // An empty filter list is treated the same as null, meaning every device found is
            // included.
            if (includeIDList == null || !includeIDList.Any())
                includeIDList = null;

            #endregion Normalise Parameters

            // Setup skeleton return JSON
            devices = new JObject
            {
                new JProperty("USB devices", new JArray()),
                new JProperty("Network devices", new JArray())
            };

            #region LibIMobileDevice

            // We query lib IMobileDevice first because the USMUXD appears to pull process devices one at a time at small perioids of time.
            // If we were to start a new instance of the USBMUXD handler, we may miss new devices as they might come online after certain device pulls
            // for example:
            // 1. USBMUXD connects to iPhone and lists the devices (iPhone)
            // 2. USBMUXD doesnt quit. iPad joins the finished USMUXD handler instance, but isnt found
            // 3. idevice_id run subsequently, finds the iPad, so we append this to the list. 

            #region Running idevice_id.exe

            foreach (var deviceLine in TryRunProcess("idevice_id.exe"))
            {
                if (deviceLine == null)
                    continue;

                // Expects "UDID (USB)" or "UDID (Network)"; greedy group 1 takes everything before
                // the final " (USB)" or " (Network)", and group 2 is one of those two words.
                var idRegexMatch = Regex.Match(deviceLine, @"^([a-zA-Z0-9-_].*) \((Network|USB)\)$");
                if (!idRegexMatch.Success)
                {
                    // An unparseable line is logged and skipped; the remaining lines are still
                    // processed.
                    _logger.LogError($"Failed to parse device ID '{deviceLine}'");
                    continue;
                }

                // Get the device details
                var deviceUDID = idRegexMatch.Groups[1]?.Value;
                var deviceMediumType = idRegexMatch.Groups[2]?.Value;

                // With a filter, only UDIDs present in it by exact string match are added.
                if (includeIDList != null) if (!includeIDList.Contains(deviceUDID)) continue;

                #region Determine Medium Type

                // The regex only admits "Network" or "USB" here, so no other case can arrive.
                switch (deviceMediumType)
                {
                    // The skeleton built above always holds this key, so the lookup succeeds; a
                    // failed lookup would skip the device via continue.
                    case "Network":
                        // Add this device to the redact device manifest, for when we return our JSON at the end
                        if (!devices.TryGetValue("Network devices", out var networkDevicesParent))
                            continue;

                        // Each device entry holds only its ID at this stage.
                        JObject newNetworkDeviceInfoJO = new JObject
                        {
                            new JProperty("ID", deviceUDID)
                        };
                        (networkDevicesParent as JArray).Add(newNetworkDeviceInfoJO);
                        break;

                    case "USB":
                        // Add this device to the redact device manifest, for when we return our JSON at the end
                        if (!devices.TryGetValue("USB devices", out var usbDevicesParent))
                            continue;

                        JObject newUSBDeviceInfoJO = new JObject
                        {
                            new JProperty("ID", deviceUDID)
                        };
                        (usbDevicesParent as JArray).Add(newUSBDeviceInfoJO);
                        break;
                }

                #endregion Determine Medium Type
            }

            #endregion Running idevice_id.exe

            #endregion LibIMobileDevice

            #region USBMUXD

            // The helper is bound to the caller's current SynchronizationContext, which may be
            // null on a plain thread.
            var appleHelper = new AppleHelper(SynchronizationContext.Current, null);
            var additionalDevices = appleHelper.TryListDevices()?.ToList();

            // Devices are handled per connection medium; any medium other than Network or Usb
            // falls through the switch and is ignored.
            foreach (IGrouping<ConnectionMedium, USBMUXDDeviceHandler> deviceGroup in additionalDevices.GroupBy(x => x.ConnectionType))
            {
                switch (deviceGroup.Key)
                {
                    case ConnectionMedium.Network:
                        foreach (USBMUXDDeviceHandler tcpDevice in deviceGroup)
                        {
                            // If we can't find this TCP device in the existing network list, add it
                            if ((devices["Network devices"] as JArray).Any(x => x["ID"]?.ToString() == tcpDevice.SerialNumber))
                                continue;

                            // The filter is checked after the duplicate check; both must pass for
                            // the device to be added.
                            if (includeIDList != null) if (!includeIDList.Contains(tcpDevice.SerialNumber)) continue;

                            var jArray = devices["Network devices"] as JArray;
                            var jObject = new JObject
                            {
                                new JProperty("ID", tcpDevice.SerialNumber)
                            };
                            jArray.Add(jObject);
                        }
                        break;

                    case ConnectionMedium.Usb:
                        foreach (USBMUXDDeviceHandler usbDevice in deviceGroup)
                        {
                            // Same duplicate rule as the network case, written as a positive test
                            // with the add inside.
                            if (!(devices["USB devices"] as JArray).Any(x => x["ID"]?.ToString() == usbDevice.SerialNumber))
                            {
                                if (includeIDList != null) if (!includeIDList.Contains(usbDevice.SerialNumber)) continue;

                                var jArray = devices["USB devices"] as JArray;
                                var jObject = new JObject
                                {
                                    new JProperty("ID", usbDevice.SerialNumber)
                                };
                                jArray.Add(jObject);
                            }
                        }
                        break;
                }
            }

            #endregion USBMUXD

            // Always returns true; an empty result is two empty arrays, not a failure.
            return true;
        }

        #endregion Devices

        #region Device Information

        /// <summary>
        /// Adds a "DiskUsage" object to deviceJO holding every key/value pair the helper reports;
        /// returns false only for null arguments.
        /// </summary>
        public static bool TryGetDiskUsageInformation(JObject deviceJO, USBMUXDDeviceHandler muxDevice)
        {
            if (deviceJO == null || muxDevice == null)
                return false;

            var appleHelper = new AppleHelper(SynchronizationContext.Current, null);

            // JObject.Add throws if "DiskUsage" already exists, so call this once per device
            // object.
            deviceJO.Add(new JProperty("DiskUsage", new JObject()));
            foreach (var (key, value) in appleHelper.TryGetDiskUsageInformation(muxDevice))
                deviceJO["DiskUsage"][key] = value;

            return true;
        }

        /// <summary>
        /// Appends one JSON object per installed application to a new "InstalledApplications" array
        /// on deviceJO, mapping a few bundle keys and flattening the nested iTunes metadata.
        /// </summary>
        public static bool TryGetInstalledApplicationInformation(JObject deviceJO, USBMUXDDeviceHandler muxDevice)
        {
            if (deviceJO == null || muxDevice == null)
                return false;

            var appleHelper = new AppleHelper(SynchronizationContext.Current, null);

            // JObject.Add throws if the property already exists, so this must run once per device
            // object.
            deviceJO.Add(new JProperty("InstalledApplications", new JArray()));
            var applicationManifest = appleHelper.TryGetinstalledApplicationInformation(muxDevice);
            foreach (NSDictionary appKVCol in applicationManifest)
            {
                var newAppJO = new JObject();

                // Only the keys handled below are copied; every other top-level app key is
                // dropped.
                foreach (var appKV in appKVCol)
                {
                    switch (appKV.Key)
                    {
                        case "CFBundleIdentifier":
                            newAppJO["BundleID"] = appKV.Value?.ToString();
                            break;

                        case "CFBundleExecutable":
                            newAppJO["BundleExecutable"] = appKV.Value?.ToString();
                            break;

                        // The value is raw plist bytes, parsed and flattened into the same app
                        // object alongside BundleID and BundleExecutable.
                        case "iTunesMetadata":
                            try
                            {
                                // A parse that is not a dictionary skips to the next app key; a
                                // non-NSData value makes the cast null and the Bytes access throw,
                                // which the catch below swallows.
                                if (PropertyListParser.Parse((appKV.Value as NSData).Bytes) is not NSDictionary itunesMetadataCollection)
                                    continue;

                                foreach (var itunesMetaKV in itunesMetadataCollection)
                                {
                                    switch (itunesMetaKV.Key)
                                    {
                                        case "isFactoryInstall":
                                            newAppJO["IsFactoryInstall"] = itunesMetaKV.Value?.ToString();
                                            break;

                                        case "md5":
                                            newAppJO["MD5"] = itunesMetaKV.Value?.ToString();
                                            break;

                                        case "softwareVersionExternalIdentifier":
                                            newAppJO["VersionExternalID"] = itunesMetaKV.Value?.ToString();
                                            break;

                                        case "releaseDate":
                                            // The date is stored only if DateTime.TryParse accepts
                                            // it under the current culture; otherwise no
                                            // ReleaseDate is written.
                                            if (DateTime.TryParse(itunesMetaKV.Value?.ToString(), out DateTime releaseDate))
                                                newAppJO["ReleaseDate"] = releaseDate;
                                            break;

                                        default:
                                            // Unrecognised metadata keys keep their original name,
                                            // with the value formatted by the shared utility.
                                            newAppJO[itunesMetaKV.Key] = Utilities.FormatNSObjectForOutput(itunesMetaKV.Value);
                                            break;
                                    }
                                }
                            }
                            catch
                            {
                                // ignored
                            }

                            break;

                        // Listed so the key is deliberately recognised; nothing is copied.
                        case "ApplicationSINF":
                            // The ApplicationSINF is seemingly not useful because it mimics a lot of the information found within the iTunesMetadata
                            break;
                    }
                }

                (deviceJO["InstalledApplications"] as JArray).Add(newAppJO);
            }

            return true;
        }

        /// <summary>
        /// Via the USBMUXD interface open connection,
        /// the handler may append new information about the device,
        /// and raw response data/key/value pairs
        /// </summary>
        /// <param name="deviceJO"></param>
        /// <param name="muxDevice"></param>
        /// <returns></returns>
        public static bool TryQueryInfoDomains(JObject deviceJO, USBMUXDDeviceHandler muxDevice)
        {
            // Returns false only for null arguments; otherwise always true, whatever the helper
            // returns.
            if (deviceJO == null || muxDevice == null)
                return false;

            var appleHelper = new AppleHelper(SynchronizationContext.Current, null);
            // Keys not listed in the switch are discarded; a repeated key overwrites the earlier
            // value.
            foreach (var (key, value) in appleHelper.TryQueryInfoDomainsRaw(muxDevice))
            {
                switch (key)
                {
                    case "DeviceClass":
                    case "DieID":
                    case "HardwareModel":
                    case "BrickState":
                    case "FirmwareVersion":
                    case "SIMStatus":
                    case "SIMTrayStatus":
                    case "SerialNumber":
                    case "TimeZone":
                    case "EthernetAddress":
                    case "ModelNumber":
                    case "LastiTunesBackupDate":
                    case "InternationalMobileEquipmentIdentity":
                    case "InternationalMobileEquipmentIdentity2":
                    case "EnableWifiConnections":
                        // Stored as strings under the same key name as the device reports.
                        deviceJO[key] = value?.ToString();
                        break;
                    case "BatteryCurrentCapacity":
                    case "BatteryIsCharging":
                    case "ExternalChargeCapable":
                    case "FullyCharged":
                    case "HasBattery":
                        // Requires deviceJO to already hold a "PowerInfo" object; this method does
                        // not create it, and the indexer returns null when it is missing.
                        deviceJO["PowerInfo"][key] = value?.ToString();
                        break;
                    case "CarrierBundleInfoArray":
                        // The SIM post-processing below runs only if the formatted result is a
                        // JArray.
                        deviceJO["SIMCards"] = Utilities.FormatNSObjectForOutput(value);
                        break;
                }
            }

            if (deviceJO.TryGetValue("SIMCards", out var sims) && sims is JArray simsArray)
            {
                foreach (JObject simCard in simsArray)
                {
                    // Every card defaults to physical and is flipped only by the GID1 rule below.
                    simCard["IsPhysicalSIM"] = true;

                    if (simCard.TryGetValue("SIMGID1", out var SIMGID1))
                    {
                        // Exactly two characters starting with 'E' marks the card as not physical:
                        // "E1" gives false, while "E", "E12" or "01" leave it true.
                        if (SIMGID1 != null && SIMGID1.ToString().Length == 2 && SIMGID1.ToString().ElementAt(0) == 'E')
                            simCard["IsPhysicalSIM"] = false;
                    }
                }
            }

            return true;
        }

        #endregion Device Information

        #region Enable/Disable Wifi Backups

        /// <summary>
        ///     Enables network based connectivity to the device via the USBMUXD interface
        /// </summary>
        /// <returns></returns>
        public static bool TryEnableWifiBackups(string targetUDID, int? timeoutSeconds = null)
        {
            // An empty or null UDID fails at once; "*" targets every USB-connected device.
            if (targetUDID.IsNullOrEmpty())
                return false;

            // Query available USB devices, the inverse of what we require for enabling WIFI connectivity 
            var appleHelper = new AppleHelper(SynchronizationContext.Current, null);
            var stopwatch = Stopwatch.StartNew();
            // The USB device list is taken once, so devices attached later are never attempted;
            // the stopwatch starts before this call, so listing time counts toward the timeout.
            var usbConnectedDevices = appleHelper.TryListDevices().Where(x => x.ConnectionType == ConnectionMedium.Usb && (x.SerialNumber == targetUDID || targetUDID == "*")).ToList();
            if (usbConnectedDevices.Count == 0)
                return false;

            // The pass limit applies even when a timeout is given, so whichever limit is hit first
            // ends the loop.
            var iterationCount = 100;

            if (timeoutSeconds.HasValue)
                _logger.LogInfo($"Attempting to enable Wifi connectivity, will retry for {timeoutSeconds} second(s)");
            else
                _logger.LogInfo($"Attemping to enable Wifi connectivity, will attempt {iterationCount} time(s)");

            while (true)
            {
                // True once every target device is enabled; false if the timeout or pass limit is
                // hit first.
                if (usbConnectedDevices.Count == 0)
                    return true;

                // Checked only between passes, so a pass already under way can run past the
                // timeout.
                if (timeoutSeconds.HasValue && stopwatch.Elapsed.TotalSeconds > timeoutSeconds.Value)
                    return false;

                // Post-decrement compares before decrementing: values 100 down to 0 each allow a
                // pass, so up to 101 passes run before -1 returns false.
                if (iterationCount-- < 0)
                    return false;

                // Iterates over a copy because successful devices are removed from the live list
                // inside the loop.
                foreach (var device in usbConnectedDevices.ToList())
                {
                    if (device.SerialNumber != targetUDID && targetUDID != "*")
                        continue;

                    _logger.LogInfo($"\nAttempting to enable Wifi backups for device '{device.SerialNumber}' at {DateTime.Now}");
                    if (appleHelper.TryEnableWifiBackups(device))
                    {
                        _logger.LogInfo($"Successfully enabled Wifi backups for device '{device.SerialNumber}'");
                        usbConnectedDevices.Remove(device);
                    }
                    else
                        Thread.Sleep(1000);
                }
            }
        }

        /// <summary>
        /// Unlike enabling, "*" gets no special handling, and the device may be on any connection
        /// medium.
        /// </summary>
        public static bool TryDisableWifiBackups(string targetUDID)
        {
            if (targetUDID.IsNullOrEmpty())
                return false;

            var appleHelper = new AppleHelper(SynchronizationContext.Current, null);
            // The first device whose serial matches decides the result; later matches, such as the
            // same device on another medium, are not tried.
            foreach (var device in appleHelper.TryListDevices())
            {
                if (device.SerialNumber != targetUDID)
                    continue;

                if (appleHelper.TryDisableWifiBackups(device))
                    return true;

                return false;
            }

            // Reached when no listed device matches the UDID.
            return false;
        }

        #endregion Enable/Disable Wifi Backups

        #region Backups (Encryption/create backup)

        /// <summary>
        /// Launches an instance of idevicebackup2.exe to create a full backup, yielding a status object per output line - Should be called within a seperate thread
        /// </summary>
        /// <param name="deviceID"></param>
        /// <param name="isNetworkDevice"></param>
        /// <param name="outputDirectory"></param>
        /// <returns></returns>
        public static IEnumerable<JObject> TryCreateBackup(string deviceID, bool isNetworkDevice, string outputDirectory)
        {
            // Trailing separators are stripped, e.g. "C:\Backups\" becomes "C:\Backups".
            outputDirectory = outputDirectory.TrimEnd('\\');
            outputDirectory = outputDirectory.TrimEnd('/');
            // "-n" is appended below for network devices; each entry is passed as a separate
            // argument.
            var args = new List<string> { "backup", "-u", deviceID, outputDirectory, "--full", "--timeout", "300000" };

            if (isNetworkDevice)
                args.Add("-n");

            // As an iterator, nothing runs until the result is enumerated; empty lines map to
            // null, so consumers must expect null entries.
            foreach (var line in TryRunProcess("idevicebackup2.exe", args.ToArray()))
                yield return TryProcessBackupStatusLine(line);

            // Runs only if the caller enumerates to the end; stopping early skips it.
            Thread.Sleep(1000);
        }

        /// <summary>
        /// Classifies one tool output line; the tests run in a fixed order (mode, per-file
        /// progress, overall progress, error, success) and the first match wins, with anything else
        /// marked "Unknown".
        /// </summary>
        private static JObject TryProcessBackupStatusLine(string line)
        {
            if (string.IsNullOrEmpty(line))
                return null;

            // Every status carries a day/month/year timestamp with hundredths after a colon and
            // the raw line.
            var status = new JObject
            {
                new JProperty("Timestamp", $"{DateTime.Now:dd/MM/yyyy HH:mm:ss:ff}"),
                new JProperty("OriginalUpdateMessage", line)
            };

            var backupMode = Regex.Match(line, _backupModePattern);
            if (backupMode.Success)
            {
                status["Type"] = "BackupMode";
                status["Value"] = backupMode.Groups[1]?.Value;
                return status;
            }

            var fileBackupProgressUpdate = Regex.Match(line, _individualFileBackupProgressPattern);
            if (fileBackupProgressUpdate.Success)
            {
                status["Type"] = "IndividualFileBackupProgress";
                status["PercentageComplete"] = fileBackupProgressUpdate.Groups[1]?.Value;
                status["CurrentTransfer"] = fileBackupProgressUpdate.Groups[2]?.Value;
                status["TotalTransfer"] = fileBackupProgressUpdate.Groups[3]?.Value;

                return status;
            }

            var overallBackupProgressUpdate = Regex.Match(line, _overallBackupProgressPattern);
            if (overallBackupProgressUpdate.Success)
            {
                status["Type"] = "OverallBackupProgress";
                status["PercentageComplete"] = overallBackupProgressUpdate.Groups[1]?.Value;
                return status;
            }

            var errorIndicator = Regex.Match(line, _errorCodePattern);
            // A line such as "ErrorCode 1" matches both patterns; either one alone is enough.
            var errorKeyword = Regex.Match(line, _errorPattern, RegexOptions.IgnoreCase);
            if (errorIndicator.Success || errorKeyword.Success)
            {
                status["Type"] = "Error";
                status["Error"] = line;
                return status;
            }

            switch (line)
            {
                // Exact, case-sensitive comparison; any variation of this text is reported as
                // "Unknown".
                case "Backup Successful.":
                    status["Type"] = "BackupComplete";
                    status["DidCompleteSuccessfully"] = true;
                    return status;

                default:
                    status["Type"] = "Unknown";
                    status["Value"] = line;
                    return status;
            }
        }

        /// <summary>
        /// Launches an instance of idevicebackup2.exe with the associated arguments - Should be called within a seperate thread. 
        /// </summary>
        /// <param name="deviceID"></param>
        /// <param name="isNetworkDevice"></param>
        /// <param name="encryptBackup"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public static bool TryModifyBackupEncryption(string deviceID, bool isNetworkDevice, bool encryptBackup, string password)
        {
            // Produces arguments like "encryption on <password> -u <id>", plus "-n" for network
            // devices.
            var toggle = encryptBackup ? "on" : "off";
            // A null password becomes an empty string argument in TryRunProcess.
            var args = new List<string> { "encryption", toggle, password, "-u", deviceID };
            if (isNetworkDevice)
                args.Add("-n");

            foreach (var line in TryRunProcess("idevicebackup2.exe", args.ToArray()))
            {
                // Tool output is only logged; the method returns true whatever the tool reports.
                _logger.LogInfo(line);
            }

            return true;
        }

        #endregion Backups (Encryption/create backup)

        #region Device Info Parsing (from Strings and USBMUXD)

        /// <summary>
        /// Adds a few display-named properties to device from ideviceinfo output; a null device is
        /// ignored.
        /// </summary>
        private static void TryObtainDeviceInformation(JObject device, bool isNetwork)
        {
            if (device == null)
                return;

            var args = new[] { isNetwork ? "-n" : "-u", device["ID"]?.ToString() };

            foreach (var infoLine in TryRunProcess("ideviceinfo.exe", args))
            {
                // Keys are alphanumeric only, e.g. "DeviceName: Office phone" gives key
                // "DeviceName" and value "Office phone".
                var infoMatches = Regex.Match(infoLine, @"^([a-zA-Z0-9]+): (.*)$");
                if (!infoMatches.Success)
                    continue;

                var infoKey = infoMatches.Groups[1]?.Value;
                var infoValue = infoMatches.Groups[2]?.Value;

                switch (infoKey)
                {
                    case "DeviceClass":
                        // JObject.Add throws if the property already exists, so a repeated key or
                        // a second call on the same object would throw.
                        device.Add(new JProperty("Device class", infoValue));
                        break;

                    case "DeviceName":
                        device.Add(new JProperty("Device name", infoValue));
                        break;

                    case "PhoneNumber":
                        device.Add(new JProperty("Phone number", infoValue));
                        break;

                    case "ProductType":
                        device.Add(new JProperty("Product type", infoValue));
                        break;
                }
            }
        }

        #endregion Device Info Parsing (from Strings and USBMUXD)

        #region Run Process Logic

        /// <summary>
        /// Given a process name, and optional command line arguments, create an instance of the process and yield each line outputted as a string
        /// </summary>
        /// <param name="processName"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        private static IEnumerable<string> TryRunProcess(string processName, params string[] args)
        {
            // Output is redirected so lines can be read here rather than shown in a window.
            var startInfo = new ProcessStartInfo
            {
                FileName = processName,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            // Null arguments become empty strings; ArgumentList quotes each entry separately, so
            // paths with spaces stay one argument.
            foreach (var arg in args)
                startInfo.ArgumentList.Add(arg ?? string.Empty);

            // Each line is added and taken at once, so the queue holds at most one item and the
            // 100 ms wait is never reached.
            var outputQueue = new BlockingCollection<string>();
            // Disposing the enumerator, by finishing or abandoning it, disposes the Process
            // object.
            using (var process = new Process() { StartInfo = startInfo })
            {
                // A missing executable makes Process.Start throw, and the exception reaches the
                // caller at first enumeration.
                process.Start();
                // Standard error is drained and dropped, so a full pipe cannot block the process.
                process.BeginErrorReadLine();

                string output;
                // Lines are read only as fast as the consumer pulls them; the loop ends when
                // standard output closes, and the exit code is never read.
                while ((output = process.StandardOutput.ReadLine()) != null)
                {
                    outputQueue.Add(output);

                    if (outputQueue.TryTake(out output, TimeSpan.FromMilliseconds(100)))
                        yield return output;
                }
            }
        }

        #endregion Run Process Logic

        #region Misc

        /// <summary>
        /// Restarts the Apple Mobile Device Service
        /// </summary>
        public static void TryRestartAppleMobileDeviceService()
        {
            // Stop must finish before start, so each net call is awaited in turn; a failure to
            // launch is logged, but net's exit code is not checked.
            try
            {
                using (var stop = Process.Start("net", "stop \"Apple Mobile Device Service\""))
                    stop.WaitForExit();
                using (var start = Process.Start("net", "start \"Apple Mobile Device Service\""))
                    start.WaitForExit();
            }
            catch (Exception e)
            {
                _logger.LogError($"Failed to restart the Apple Mobile Device Service - {e.Message}", true);
            }
        }

        #endregion Misc
    }
}

/*
 * Parses command-line flags into a queue of named operations, then runs them in the order given
 * against one device chosen by UDID. Results go under a single output directory as JSON files,
 * copied or decrypted files and zip archives. All settings live in static fields that are filled
 * while parsing and then read by every operation method. A backup lands in <output>/<UDID>, and
 * the category filter and document extraction read that folder and its Manifest.db, decrypting the
 * manifest with the backup password when it is not plain SQLite. The advanced logical image runs
 * backup, AFC download and document extraction in turn, then moves their outputs into one folder.
 */
using Claunia.PropertyList;
using LibMobileDeviceInterop;
using MobileConnector;
using MobileConnector.Apple;
using MobileConnector.Apple.AFC;
using MobileConnector.Apple.Enums;
using MobileConnector.Apple.USBMUXD;
using MobileConnector.Helpers;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using SharedUtilities;
using SharpCompress.Archives.Zip;
using SharpCompress.Archives;
using SharpCompress.Common;
using SharpCompress.Writers;

namespace LibMobileDeviceInterop
{
    internal class Program
    {
        /// <summary>
        /// Shared by every method and handed to each BackupDecryptor, so all messages from this
        /// program go through one logger.
        /// </summary>
        static SimpleLogger _logger = new SimpleLogger();
        /// <summary>
        /// Root for every output of every operation. Backups land in a subfolder named by the UDID,
        /// and the filter and document steps look for Manifest.db in that subfolder.
        /// </summary>
        private static string? _outputDirectoryPath;
        /// <summary>
        /// Compared with the SerialNumber of listed devices, so it must match that value exactly.
        /// It also names output folders and files, such as '&lt;UDID&gt;.zip' and
        /// '&lt;UDID&gt;_filtered'.
        /// </summary>
        private static string? _targetUDID;
        /// <summary>
        /// Set from the next argument by --ee, --de and --bp. When several of these appear, the one
        /// parsed last wins, so an encryption option placed after --bp replaces the backup
        /// password.
        /// </summary>
        private static string? _backupPassword;
        /// <summary>
        /// Set to &lt;output&gt;/&lt;UDID&gt; by the filter and document methods before the filter
        /// overload and BackupDecryptor read it. It is null until one of them runs.
        /// </summary>
        private static string? _targetBackupRootPath;
        /// <summary>
        /// Null unless -t is followed by an integer. In this file it is only passed to the
        /// Wifi-enable call.
        /// </summary>
        private static int? _timeoutSeconds;
        /// <summary>
        /// Chooses network or USB transport for the backup calls. With the internal backup code it
        /// also decides which connection type the device must be listed on.
        /// </summary>
        private static bool _isNetworkDevice;
        private static bool _compressBackup;
        private static bool _compressFilteredBackup;
        private static bool _compressAdvancedLogicalImage;
        private static bool _filterByCategory;
        /// <summary>
        /// When true, TryCreateBackup calls AppleHelper.TryCreateBackupInternal instead of
        /// consuming the updates streamed from InterOp.TryCreateBackup.
        /// </summary>
        private static bool _useInternalBackupCode;
        /// <summary>
        /// Looked up in the executable's directory. It holds one category name per line, and
        /// BuildRequiredFilterDomains matches the names case-insensitively.
        /// </summary>
        private static readonly string _filterCategoriesFilename = "CategoriesFilter.txt";
        /// <summary>
        /// Enable and disable both write this same file, so running both in one invocation keeps
        /// only the later result.
        /// </summary>
        private static readonly string _encryptionChangeResultFilename = "EncryptionChangeResult.json";
        /// <summary>
        /// Static and only ever added to, so categories read by an earlier filter run in the same
        /// process remain in it. As a set, it drops duplicate lines.
        /// </summary>
        private static HashSet<string> _filterCategoriesSet = new HashSet<string>();

        /// <summary>
        /// Prints the usage text. Main shows it and exits with -1 when no arguments are given.
        /// </summary>
        private static void ShowOptions()
        {
            _logger.LogInfo("Velriro LibMobileDeviceInterop");
            _logger.LogInfo("Usage: LibMobileDeviceInterop.exe [OPTIONS]");
            _logger.LogInfo("\nOPTIONS:");
            _logger.LogInfo("-l --ld --listdevices [-u FilterID]\tList avilable iDevices (Provide -u FilterID to return only provided device ID)");
            _logger.LogInfo("-o --ol --outputlocation\t\tSpecify the output directory location to write results");
            _logger.LogInfo("-b --backup \t\t\t\tAttempt to backup the specified iDevice");
            _logger.LogInfo("-u --udid --deviceid \t\t\tThe unique device ID of the iDevice to interact with");
            _logger.LogInfo("-n --network \t\t\t\tIndicates if the specified iDevice ID should be interacted with via Wifi");
            _logger.LogInfo("--ee --enable-encryption [Password] \tEnables backup encryption for the specified iDevice");
            _logger.LogInfo("--de --disable-encryption [Password] \tDisables backup encryption for the specified iDevice");
            _logger.LogInfo("--cb --compress-backup \t\t\tCompress a backup to a zip file after backup is complete");
            _logger.LogInfo("--cfb --compress-filtered-backup \tCompress a filtered backup to a zip file");
            _logger.LogInfo("--ew --enable-wifi \t\t\tEnable backups via a Wifi connection");
            _logger.LogInfo("--dw --disable-wifi \t\t\tDisable backups via a Wifi connection");
            _logger.LogInfo("--rs --restart-services \t\tAttempt to restart required background services (Apple Mobile Device Service)");
            _logger.LogInfo("--bp --backup-password \t\t\tIf a backup is encrypted, provide the password");
            _logger.LogInfo("--fbc --filter-by-category \t\tFilter the backup to only include the specified data (See documentation for details)");
            _logger.LogInfo("--afc --apple-file-conduit \t\tAttempt to extract all available files from the Apple File Conduit service");
            _logger.LogInfo("--adi --advanced-device-info \t\tAttempt to obtain advanced device info");
            _logger.LogInfo("--ad --application-documents \t\tAttempt to extract application documents");
            _logger.LogInfo("--ali --advanced-logical-image \t\tAttempt to create an advanced logical image");
            _logger.LogInfo("--alic --advanced-logical-image-compressed \t\tAttempt to create a zip containing an advanced logical image");
            _logger.LogInfo("--ibc --internal-backup-code \t\tUse internal code for handling backups (not idevicebackup2.exe)");
            _logger.LogInfo("\nGLOBAL OPTIONS:");
            _logger.LogInfo("-t --timeout\tThe maximum number of seconds to wait when attempting operations");
        }

        /// <summary>
        /// Works in three phases: parse every argument, check the output directory and the filter
        /// password, then run each queued operation. Flag-style options (-n, --cb, --cfb, --ibc,
        /// -t, -u, -o, --bp) apply to every operation wherever they appear, because parsing
        /// finishes before any operation runs.
        /// </summary>
        static void Main(string[] args)
        {
            // Exit code -1 marks missing arguments, and nothing else is attempted.
            if (args == null || !args.Any())
            {
                ShowOptions();
                Environment.Exit(-1);
            }

            // A list rather than a set, so repeating an option, or giving both --ali and --alic,
            // queues the same operation more than once.
            List<string> operations = new List<string>();

            // Options that take a value read args[i + 1] without advancing i, so the value is
            // visited again as an argument of its own. A path or ID matches no case and falls
            // through to the default.
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];

                // ToLower makes option matching case-insensitive, so '--BACKUP' selects the backup
                // case.
                switch (arg.ToLower())
                {
                    case "-o":
                    case "-ol":
                    case "--outputlocation":
                        // ElementAtOrDefault yields null when the option is the last argument,
                        // which leaves the path unset instead of throwing.
                        _outputDirectoryPath = args.ElementAtOrDefault(i + 1);
                        _logger.LogInfo($"Output will be written to '{_outputDirectoryPath}'");
                        break;
                    case "-l":
                    case "--ld":
                    case "--listdevices":
                        operations.Add("ListDevices");
                        break;
                    case "-b":
                    case "--backup":
                        operations.Add("Backup");
                        break;
                    case "-n":
                    case "--network":
                        _isNetworkDevice = true;
                        break;
                    case "-u":
                    case "--udid":
                    case "--deviceid":
                        _targetUDID = args.ElementAtOrDefault(i + 1);
                        break;
                    case "-ee":
                    case "--ee":
                    case "--enable-encryption":
                        operations.Add("EnableEncryption");
                        // The password travels with the option, and whichever encryption mode runs
                        // reads it from _backupPassword at that time.
                        _backupPassword = args.ElementAtOrDefault(i + 1);
                        break;
                    case "-de":
                    case "--de":
                    case "--disable-encryption":
                        operations.Add("DisableEncryption");
                        _backupPassword = args.ElementAtOrDefault(i + 1);
                        break;
                    case "--cb":
                    case "--compress-backup":
                        _compressBackup = true;
                        break;
                    case "--cfb":
                    case "--compress-filtered-backup":
                        _compressFilteredBackup = true;
                        break;
                    case "-ew":
                    case "--ew":
                    case "--enable-wifi":
                        operations.Add("EnableWifi");
                        break;
                    case "-dw":
                    case "--dw":
                    case "--disable-wifi":
                        operations.Add("DisableWifi");
                        break;
                    case "--rs":
                    case "--restart-services":
                        operations.Add("RestartServices");
                        break;
                    case "--fbc":
                    case "--filter-by-category":
                        operations.Add("FilterByCategory");
                        // The flag is raised as well as the operation being queued, so the
                        // password check after parsing can refuse filtering before any operation
                        // starts.
                        _filterByCategory = true;
                        break;
                    case "--bp":
                    case "--backup-password":
                        _backupPassword = args.ElementAtOrDefault(i + 1);
                        break;
                    case "--afc":
                    case "--apple-file-conduit":
                        operations.Add("AFC");
                        break;
                    case "--adi":
                    case "--advanced-device-info":
                        operations.Add("AdvancedDeviceInfo");
                        break;
                    case "--ad":
                    case "--application-documents":
                        operations.Add("ApplicationDocuments");
                        break;
                    case "--ali":
                    case "--advanced-logical-image":
                        operations.Add("AdvancedLogical");
                        break;
                    case "--alic":
                    case "--advanced-logical-image-compressed":
                        operations.Add("AdvancedLogical");
                        // Queues the same operation as --ali. The flag only adds the zip step at
                        // the end of TryCreateAdvancedLogicalImage.
                        _compressAdvancedLogicalImage = true;
                        break;
                    case "--ibc":
                    case "--internal-backup-code":
                        _useInternalBackupCode = true;
                        break;
                    case "-t":
                    case "--timeout":
                        // A missing or non-numeric value, such as '-t ten' or a trailing '-t',
                        // leaves _timeoutSeconds null.
                        if (int.TryParse(args.ElementAtOrDefault(i + 1), out int seconds))
                            _timeoutSeconds = seconds;
                        break;
                    default:
                        break;
                }
            }

            try
            {
                // CreateDirectory does nothing when the folder already exists, so an existing
                // output location is reused along with its contents.
                if (!string.IsNullOrEmpty(_outputDirectoryPath))
                    Directory.CreateDirectory(_outputDirectoryPath);
            }
            catch (Exception ex)
            {
                _logger.LogError($"Failed to access output directory path '{_outputDirectoryPath}' - {ex.Message}", true);
            }

            // Checked once up front, because filtering may need to decrypt Manifest.db and
            // BackupDecryptor does that with this password.
            if (_filterByCategory && string.IsNullOrEmpty(_backupPassword))
                _logger.LogError($"Cannot filter backup as backup password was not provided, please use the --bp (--backup-password) parameter", true);

            // Operations run one after another in the order their options appeared. A backup
            // requested before --fbc or --ad is therefore on disk when they look for it, while the
            // reverse order relies on a backup that already exists.
            foreach (string operation in operations)
            {
                switch (operation)
                {
                    case "RestartServices":
                        InterOp.TryRestartAppleMobileDeviceService();
                        break;
                    case "ListDevices":
                        TryListDevices();
                        break;
                    case "Backup":
                        TryCreateBackup();
                        break;
                    case "EnableEncryption":

                        // The method reports failure through its return value and error text
                        // rather than through exceptions, so the result object is built from those
                        // two values here.
                        bool success = TryEnableBackupEncryption(out string encryptionError);

                        // Error is null on success, and JObject stores that as a JSON null.
                        JObject encryptionResultJO = new JObject
                        {
                            { "DeviceID", _targetUDID },
                            { "EncryptionMode", "Enable" },
                            { "Success", success },
                            { "Error", encryptionError }
                        };

                        // With an output directory, the result replaces
                        // EncryptionChangeResult.json; otherwise it is logged.
                        if (!string.IsNullOrEmpty(_outputDirectoryPath))
                        {
                            string outputPath = Path.Combine(_outputDirectoryPath, _encryptionChangeResultFilename);
                            File.WriteAllText(outputPath, encryptionResultJO?.ToString());
                        }
                        else
                        {
                            _logger.LogInfo(encryptionResultJO?.ToString());
                        }
                        break;
                    case "DisableEncryption":

                        // Reuses the success and encryptionError locals declared in the enable
                        // case, since all sections of a C# switch share one scope for locals.
                        success = TryDisableBackupEncryption(out encryptionError);

                        encryptionResultJO = new JObject
                        {
                            { "DeviceID", _targetUDID },
                            { "EncryptionMode", "Disable" },
                            { "Success", success },
                            { "Error", encryptionError }
                        };

                        if (!string.IsNullOrEmpty(_outputDirectoryPath))
                        {
                            string outputPath = Path.Combine(_outputDirectoryPath, _encryptionChangeResultFilename);
                            File.WriteAllText(outputPath, encryptionResultJO?.ToString());
                        }
                        else
                        {
                            _logger.LogInfo(encryptionResultJO?.ToString());
                        }
                        break;
                    case "EnableWifi":

                        if (_targetUDID.IsNullOrEmpty())
                            _logger.LogError($"Cannot attempt to enable Wifi, no device ID was provided", true);

                        // The only place in this file that uses the parsed timeout; a null value
                        // passes no timeout.
                        if (!InterOp.TryEnableWifiBackups(_targetUDID, _timeoutSeconds))
                            _logger.LogError($"Failed to enable Wifi backups for device '{_targetUDID}'", true);
                        break;
                    case "DisableWifi":

                        if (_targetUDID.IsNullOrEmpty())
                            _logger.LogError($"Cannot attempt to disable Wifi, no device ID was provided", true);

                        _logger.LogInfo($"Attempting to disable Wifi backups for device '{_targetUDID}'");

                        if (!InterOp.TryDisableWifiBackups(_targetUDID))
                            _logger.LogError($"Failed to disable Wifi backups for device '{_targetUDID}'", true);

                        _logger.LogInfo($"Successfully disabled Wifi backups for device '{_targetUDID}'");
                        break;
                    case "FilterByCategory":
                        TryFilterBackupByCategory();
                        break;
                    case "AFC":
                        TryDownloadAFCEntries();
                        break;
                    case "AdvancedDeviceInfo":

                        // Written as <UDID>-Advanced-Information.json when an output directory was
                        // given, otherwise logged as indented JSON.
                        JObject advancedInfoJO = TryGetAdvancedDeviceInfo();

                        if (string.IsNullOrEmpty(_outputDirectoryPath))
                        {
                            _logger.LogInfo(advancedInfoJO?.ToString());
                        }
                        else
                        {
                            string outputFileName = Path.Combine(_outputDirectoryPath, $"{_targetUDID}-Advanced-Information.json");
                            File.WriteAllText(outputFileName, advancedInfoJO?.ToString());
                        }

                        break;
                    case "ApplicationDocuments":

                        TryExtractApplicationDocuments();
                        break;
                    case "AdvancedLogical":

                        TryCreateAdvancedLogicalImage();
                        break;
                    default:
                        // Only names added during parsing enter the list, so parsed input never
                        // reaches this case. It catches a name that is queued without a matching
                        // case here.
                        _logger.LogError($"Invalid operation detection '{operation}' aborting", true);
                        break;
                }
            }
        }

        /// <summary>
        /// Runs backup, AFC download and document extraction with one shared ProgressTracker,
        /// switching its Operation before each step. It then gathers their separate outputs under
        /// &lt;output&gt;/&lt;UDID&gt;-Advanced-Logical, adds device information and optionally
        /// zips the result. The step order matters: document extraction reads
        /// &lt;output&gt;/&lt;UDID&gt;/Manifest.db, so the backup folder can only be moved after
        /// that step has finished.
        /// </summary>
        static void TryCreateAdvancedLogicalImage()
        {
            if (string.IsNullOrEmpty(_targetUDID))
                _logger.LogError($"Cannot create advanced logical image, no target device ID was specified", true);

            if (string.IsNullOrEmpty(_outputDirectoryPath))
                _logger.LogError($"Cannot create advanced logical image, no output location was specified", true);

            // The password is required because document extraction, the third step, refuses to run
            // without one.
            if (string.IsNullOrEmpty(_backupPassword))
                _logger.LogError($"Cannot create advanced logical image, no backup password was specified", true);

            _logger.LogInfo($"Attempting to create advanced logical image of device '{_targetUDID}'");

            // Passed to every step, so all of them report through this one tracker and its name.
            ProgressTracker progressTracker = new ProgressTracker("OverallAdvancedLogicalImageProgress", _outputDirectoryPath);

            progressTracker.Operation = "Backup";
            TryCreateBackup(progressTracker);

            progressTracker.Operation = "AFC";
            TryDownloadAFCEntries(progressTracker);

            progressTracker.Operation = "ApplicationDocuments";
            TryExtractApplicationDocuments(progressTracker);

            try
            {
                progressTracker.Operation = "OrganisingLogicalImageFiles";
                progressTracker.SubOperation = "Preparing to copy backup";
                progressTracker.UpdateProgress();

                // Final layout is <output>/<UDID>-Advanced-Logical with Backup, AFC, Application
                // Documents, Device Information and Reports subfolders.
                string rootExtractDirectoryPath = Path.Combine(_outputDirectoryPath, $"{_targetUDID}-Advanced-Logical");
                string backupDirectoryPath = Path.Combine(rootExtractDirectoryPath, "Backup");
                string afcDirectoryPath = Path.Combine(rootExtractDirectoryPath, "AFC");
                string documentsDirectoryPath = Path.Combine(rootExtractDirectoryPath, "Application Documents");
                string deviceInformationDirectory = Path.Combine(rootExtractDirectoryPath, "Device Information");
                string reportsDirectoryPath = Path.Combine(rootExtractDirectoryPath, "Reports");

                // A previous image is deleted first. Directory.Move throws when its destination
                // already exists, so the moves below depend on a fresh, empty root.
                if (Directory.Exists(rootExtractDirectoryPath))
                    Directory.Delete(rootExtractDirectoryPath, true);

                //Query
                AppleHelper appleHelper = new AppleHelper(SynchronizationContext.Current, progressTracker);
                // TargetDevice is null if the UDID is not currently listed. This helper is needed
                // mainly for AFCoutputFilePrefix.
                appleHelper.TargetDevice = appleHelper.TryListDevices().FirstOrDefault(x => x.SerialNumber == _targetUDID);

                //Create initial paths
                Directory.CreateDirectory(rootExtractDirectoryPath);
                Directory.CreateDirectory(reportsDirectoryPath);

                //AppleFileConduit
                string backupOutputDirectory = Path.Combine(_outputDirectoryPath, $"{_targetUDID}"); //Leave as {_targetUDID}
                // These paths assume that this new helper's AFCoutputFilePrefix names the same
                // folder and report that TryDownloadAFCEntries wrote using its own helper.
                string currentAfcOutputDirectory = Path.Combine(_outputDirectoryPath, appleHelper.AFCoutputFilePrefix);

                //Application documents
                string documentsDirectoryPathOfBackup = Path.Combine(_outputDirectoryPath, $"{_targetUDID}-Application-Documents");

                //Backup
                if (Directory.Exists(backupOutputDirectory))
                    Directory.Move(backupOutputDirectory, backupDirectoryPath);

                //Move files
                progressTracker.SubOperation = "Moving AFC data";
                // Progress updates between the moves let a watcher see which part of the
                // reorganisation is under way.
                progressTracker.UpdateProgress();

                //AFC
                if (Directory.Exists(currentAfcOutputDirectory))
                    Directory.Move(currentAfcOutputDirectory, afcDirectoryPath);

                // TryCreateAFCReport names the report '<prefix>-report.json' and places it beside
                // the AFC folder. It is copied into Reports as AFC-report.json and the original is
                // then removed.
                string afcReportPath = Path.Combine(_outputDirectoryPath, $"{appleHelper.AFCoutputFilePrefix}-report.json");
                if (File.Exists(afcReportPath))
                {
                    File.Copy(afcReportPath, Path.Combine(reportsDirectoryPath, "AFC-report.json"));
                    File.Delete(afcReportPath);
                }

                //Application documents
                progressTracker.SubOperation = "Moving application documents";
                progressTracker.UpdateProgress();

                // Each source is checked before it is moved, so a step that produced nothing
                // leaves its subfolder absent instead of failing the whole image.
                if (Directory.Exists(documentsDirectoryPathOfBackup))
                    Directory.Move(documentsDirectoryPathOfBackup, documentsDirectoryPath);

                //Add advanced device info
                progressTracker.SubOperation = "Obtaining advanced device info";
                progressTracker.UpdateProgress();

                Directory.CreateDirectory(deviceInformationDirectory);

                // Queries the device again by UDID rather than reusing earlier output, and saves
                // the result as DeviceInfo.json.
                JObject advancedInfoJO = TryGetAdvancedDeviceInfo();
                File.WriteAllText(Path.Combine(deviceInformationDirectory, "DeviceInfo.json"), advancedInfoJO?.ToString());

                if (_compressAdvancedLogicalImage)
                {
                    progressTracker.Operation = "CreatingLogicalImageZip";
                    // The zip is placed beside the folder, not inside it, so the archive never
                    // contains itself. Any older zip is removed first.
                    string zipOutputPath = Path.Combine(_outputDirectoryPath, $"{_targetUDID}-Advanced-Logical.zip");

                    if (File.Exists(zipOutputPath))
                        File.Delete(zipOutputPath);

                    ZipHandler zipHandler = new ZipHandler();
                    // On a zip failure the method returns before the final 'Complete' update, so
                    // that status only appears once every step has finished.
                    if (!zipHandler.TryZipDirectory(rootExtractDirectoryPath, zipOutputPath, progressTracker))
                        return;
                }

                progressTracker.Operation = "OverallStatus";
                progressTracker.SubOperation = "Complete";
                progressTracker.UpdateProgress();
            }
            catch (Exception ex)
            {
                // Any exception while moving or zipping lands here. Folders that were already
                // moved stay in the new layout.
                _logger.LogError($"Failed to create advanced logical image - {ex.Message}", true);
            }
        }

        /// <summary>
        /// Extracts the files under each app's Documents, Library/Documents and
        /// Library/PrivateDocuments from the backup at &lt;output&gt;/&lt;UDID&gt;. They go into
        /// &lt;output&gt;/&lt;UDID&gt;-Application-Documents/&lt;bundle&gt;, decrypted when the
        /// manifest was encrypted. The method works on a copy of Manifest.db, so the backup's own
        /// manifest is never queried or deleted. Rows are first grouped by bundle name, which
        /// merges an app's container with its shared group container, and then each group is
        /// written out.
        /// </summary>
        static void TryExtractApplicationDocuments(ProgressTracker? progressTracker = null)
        {
            if (string.IsNullOrEmpty(_targetUDID))
                _logger.LogError($"Cannot extract application documents, no target ID was provided", true);

            if (string.IsNullOrEmpty(_outputDirectoryPath))
                _logger.LogError($"Cannot extract application documents, no output directory path was provided", true);

            if (string.IsNullOrEmpty(_backupPassword))
                _logger.LogError($"Cannot extract application documents, no backup password was provided", true);

            //Expected backup path
            string targetBackupRootPath = Path.Combine(_outputDirectoryPath, _targetUDID);
            string expectedBackupManifestPath = Path.Combine(targetBackupRootPath, "Manifest.db");

            //Extract path
            string outputPath = Path.Combine(_outputDirectoryPath, $"{_targetUDID}-Application-Documents");
            string initialExtractedManifestPath = Path.Combine(outputPath, "Manifest.db");

            bool isEncrypted = false;

            // A standalone call gets an unnamed tracker, so the progress calls below need no null
            // checks.
            if (progressTracker == null)
                progressTracker = new ProgressTracker(null, null);

            Dictionary<string, object> errorDictionary = new Dictionary<string, object>();
            progressTracker.SubOperation = "Initialising";
            progressTracker.UpdateProgress();

            try
            {
                // The backup must already exist, because this method never creates one.
                if (!File.Exists(expectedBackupManifestPath))
                {
                    string error = $"Cannot extract application documents, the backup Manifest.db SQLite database was not available at the expected path '{expectedBackupManifestPath}'";
                    errorDictionary = new Dictionary<string, object>() { { "Error", error } };
                    progressTracker.UpdateProgress(errorDictionary);

                    _logger.LogError(error, true);
                }

                Directory.CreateDirectory(outputPath);

                _targetBackupRootPath = Path.Combine(_outputDirectoryPath, _targetUDID);
                // Given the backup root, the extraction folder and the password. It decrypts the
                // manifest copy and, for encrypted backups, each file below.
                BackupDecryptor manifestDecryptor = new BackupDecryptor(_targetBackupRootPath, outputPath, _backupPassword, _logger);

                // Copies Manifest.db into the extraction folder first. A failed copy ends the
                // method, since there is nothing to query.
                CopyHandler copyHandler = new CopyHandler(expectedBackupManifestPath, initialExtractedManifestPath, true, false, progressTracker);

                if (!copyHandler.TryCopy())
                    return;

                // From here on, every query and the final delete use the copy, so the backup
                // itself is left untouched.
                expectedBackupManifestPath = initialExtractedManifestPath;

                //Decrypt Manifest.db (if required)
                if (!expectedBackupManifestPath.IsSQLiteDB())
                {
                    // A manifest that cannot be read as SQLite is treated as encrypted.
                    // TryDecryptManifest replaces the path with that of the decrypted database.
                    progressTracker.SubOperation = $"Decrypting manifest.db ({expectedBackupManifestPath})";

                    if (!manifestDecryptor.TryDecryptManifest(out expectedBackupManifestPath))
                    {
                        string error = $"Cannot filter backup, " +
                            $"the manifest at path '{expectedBackupManifestPath}' could not be decrypted using the provided password";

                        progressTracker.UpdateProgress("Error", error);
                        _logger.LogError(error, true);
                    }

                    // Makes the per-file step below decrypt instead of copy.
                    isEncrypted = true;
                }

                //Instructions
                string extractionQuery = $"select F.* from FILES as F";
                // Maps each manifest fileID to its location in the backup, <backup>/<first two
                // characters>/<fileID>.
                Dictionary<string, string> fileIdToHashedPathMap = new Dictionary<string, string>();
                // Keyed by bundle name without the 'group.' prefix, so container rows and
                // group-container rows for the same name land in one list.
                Dictionary<string, List<ManifestArtefactHandler>> sharedGroupToApplicationDocumentsMap = new Dictionary<string, List<ManifestArtefactHandler>>();

                //Parse and extract
                progressTracker.SubOperation = $"Querying manifest.db ({expectedBackupManifestPath})";
                progressTracker.UpdateProgress();

                // Extract iOS filename and path from Manifest.db and store in a Dictionary with the key iOS fileName
                foreach (DataRow row in Utilities.ExecuteSQLQueryChunked(extractionQuery, expectedBackupManifestPath, 500, false)
                                             .SelectMany(x => x))
                {
                    // Rows lacking any of domain, fileID or relativePath are skipped, because
                    // building the output path needs all three.
                    if (!row.TryGetString("domain", out string? domain))
                        continue;

                    if (!row.TryGetString("fileID", out string? fileID))
                        continue;

                    if (!row.TryGetString("relativePath", out string? relativePath))
                        continue;

                    // Replace the colons
                    relativePath = relativePath.Replace(":", "colon");

                    // Avoid iOS directories
                    if (string.IsNullOrEmpty(relativePath))
                        continue;

                    // The domain is split on '-'. For example,
                    // 'AppDomainGroup-group.com.example.app' gives the root 'AppDomainGroup' and
                    // the last token 'group.com.example.app'.
                    if (!domain.TrySplit(out List<string>? domainTokens, "-"))
                        continue;

                    string domainRoot = domainTokens.First();

                    // As per iLEAPP - only apply next logic derived for certain domains
                    List<string> requiredRootDomains = new List<string>() { "AppDomain", "AppDomainGroup" };
                    // Matching uses StartsWith, so 'Documents' admits both the 'Documents' folder
                    // row itself and deeper paths such as 'Documents/inbox/a.pdf'.
                    List<string> requiredRelativeDirectoryStarts = new List<string>() { "Documents", "Library/Documents", "Library/PrivateDocuments" };

                    // Only app container rows and app group rows continue; system domains such as
                    // HomeDomain are ignored here.
                    if (!requiredRootDomains.Contains(domainRoot))
                        continue;

                    //Avoid hidden directories & Exclude common document types if needed
                    if (!requiredRelativeDirectoryStarts.Any(x => relativePath.StartsWith(x)))
                        continue;

                    //Group AppDomainGroup entries under their domain name without the "group." prefix
                    string domainKey = domainTokens.Last();

                    // 'group.' is six characters long, so 'group.com.example.app' becomes
                    // 'com.example.app', the same key as the app's own container.
                    if (domainKey.StartsWith("group."))
                        domainKey = domainKey.Substring(6);

                    // ExpectedPath follows the backup's two-level layout, so fileID 'ab12cd' lives
                    // at '<backup>/ab/ab12cd'.
                    ManifestArtefactHandler manifestArtefact = new ManifestArtefactHandler { AssociatedRow = row, FileID = fileID, RelativePath = relativePath, ExpectedPath = Path.Combine(targetBackupRootPath, fileID.Substring(0, 2), fileID) };

                    if (sharedGroupToApplicationDocumentsMap.ContainsKey(domainKey))
                        sharedGroupToApplicationDocumentsMap[domainKey].Add(manifestArtefact);
                    else
                        sharedGroupToApplicationDocumentsMap.Add(domainKey, new List<ManifestArtefactHandler>() { manifestArtefact });

                    // Dictionary.Add throws on a fileID seen before, and the catch below reports
                    // that as a failed extraction.
                    fileIdToHashedPathMap.Add(fileID, Path.Combine(targetBackupRootPath, fileID.Substring(0, 2), fileID));
                }

                // Counts matched manifest rows, folder rows included, not the number of files that
                // will be written.
                progressTracker.SubOperation = $"Analysing {fileIdToHashedPathMap.Count} file(s)";
                progressTracker.UpdateProgress();

                // Map to the Domain with the max amount of file-hashes, copy over/decrypt remaining based on iOS filename
                foreach (KeyValuePair<string, List<ManifestArtefactHandler>> kvp in sharedGroupToApplicationDocumentsMap)
                {
                    // Skip those with a count of 1 with relative path Documents, these would only
                    // provide the root Documents folder which would add unnecessary folders if copied over
                    if (kvp.Value.Count == 1)
                    {
                        if (kvp.Value.First().RelativePath == "Documents")
                            continue;
                    }

                    // Each bundle gets its own folder under the extraction path, named by the key
                    // computed above.
                    string destinationFolder = Path.Combine(outputPath, kvp.Key);
                    Directory.CreateDirectory(destinationFolder);

                    //Copy or decrypt file
                    foreach (ManifestArtefactHandler artefact in kvp.Value)
                    {
                        // Rows added above are always found here, because both maps are filled in
                        // the same pass.
                        if (fileIdToHashedPathMap.TryGetValue(artefact.FileID, out string hashPath))
                        {
                            // RelativePath keeps its Documents prefix, so the output mirrors the
                            // container, e.g. '<out>/com.example.app/Documents/a.pdf'.
                            string expectedDestinationPath = Path.Combine(destinationFolder, artefact.RelativePath);

                            //iLEAPP accounts for this so may as well, but is rare
                            if (!File.Exists(hashPath))
                            {
                                // A row whose hashed file is absent becomes a directory at its
                                // destination, so folder rows keep the shape of the tree.
                                Directory.CreateDirectory(expectedDestinationPath);
                                continue;
                            }

                            //Decrypt or copy
                            if (!isEncrypted)
                            {
                                _logger.LogInfo($"Copying '{hashPath}' to '{expectedDestinationPath}'");

                                // Files in an unencrypted backup are stored as they are, so a
                                // plain copy to the mirrored path is enough.
                                copyHandler = new CopyHandler(hashPath, expectedDestinationPath, true, false, progressTracker);
                                copyHandler.TryCopy();
                            }
                            else
                            {
                                progressTracker.SubOperation = $"Decrypting";
                                // One progress record per file. It starts as unsuccessful and is
                                // flipped to true only when decryption reports success.
                                Dictionary<string, object> decryptionDetailsDictionary = new Dictionary<string, object>() { { "SourcePath", hashPath }, { "DestinationPath", expectedDestinationPath }, { "DecryptionSuccessful", false } };

                                // The manifest row's 'file' blob is passed along with the source
                                // and target paths, so decryption gets that row's own metadata.
                                if (!manifestDecryptor.TryDecryptFile(hashPath, expectedDestinationPath, artefact.AssociatedRow.TryGetBlob("file")))
                                {
                                    _logger.LogError($"Failed to decrypt '{hashPath}' to '{expectedDestinationPath}'");
                                    decryptionDetailsDictionary.AddOrUpdate("Error", $"Failed to decrypt '{hashPath}' to '{expectedDestinationPath}'");
                                }
                                else
                                {
                                    decryptionDetailsDictionary.AddOrUpdate("DecryptionSuccessful", true);
                                }

                                progressTracker.UpdateProgress(decryptionDetailsDictionary);
                            }
                        }
                    }
                }

                // Deletes the working manifest, which is the copy, or the decrypted database when
                // decryption replaced the path.
                File.Delete(expectedBackupManifestPath);

                progressTracker.SubOperation = $"Complete";
                progressTracker.UpdateProgress();
            }
            catch (Exception ex)
            {
                _logger.LogError($"Failed to extract application documents - {ex.Message}", true);

                // TryAdd keeps an 'Error' entry set earlier for a missing manifest instead of
                // overwriting it.
                errorDictionary.TryAdd("Error", ex.Message);
                progressTracker.UpdateProgress(errorDictionary);
            }
        }

        /// <summary>
        /// Finds the device by UDID through a fresh AppleHelper, reads its info domains as (name,
        /// plist value) pairs and returns them as one JSON object keyed by name. Pairs are sorted
        /// by name first, and OrderBy is stable, so when two pairs share a name the one returned
        /// first is kept and later ones are dropped. Utilities.FormatNSObjectForOutput converts
        /// each value.
        /// </summary>
        static JObject TryGetAdvancedDeviceInfo()
        {
            if (string.IsNullOrEmpty(_targetUDID))
                _logger.LogError($"Cannot obtain advanced device info, no target device ID was provided", true);

            AppleHelper appleHelper = new AppleHelper(SynchronizationContext.Current, null);

            // Get the target device
            USBMUXDDeviceHandler targetDevice = appleHelper.TryListDevices()?.FirstOrDefault(x => x.SerialNumber == _targetUDID);

            if (targetDevice == null)
                _logger.LogError($"Cannot obtain advanced device info, the target device '{_targetUDID}' was not available", true);

            // ToList materialises the sorted pairs, so the object is filled in key order and the
            // JSON comes out alphabetical.
            List<Tuple<string, NSObject>>? advancedDeviceInfo = appleHelper.TryQueryInfoDomainsRaw(targetDevice).OrderBy(x => x.Item1).ToList();

            JObject result = new JObject();

            foreach (Tuple<string, NSObject> item in advancedDeviceInfo)
            {
                if (!result.ContainsKey(item.Item1))
                    result.Add(item.Item1, Utilities.FormatNSObjectForOutput(item.Item2));
            }

            return result;
        }

        /// <summary>
        /// Browses the device's AFC file tree into the output directory, writes a JSON report of
        /// the returned entries, and finally calls TryUpdateAFCDirectoryTimestamps. TargetDevice is
        /// set on the helper before browsing, and the timestamp update runs last, after the report
        /// has been written.
        /// </summary>
        static void TryDownloadAFCEntries(ProgressTracker? progressTracker = null)
        {
            //Argument checks
            if (string.IsNullOrEmpty(_targetUDID))
                _logger.LogError($"Cannot download AFC entries, no target device ID was provided", true);

            if (string.IsNullOrEmpty(_outputDirectoryPath))
                _logger.LogError($"Cannot download AFC entries, no output location was specified", true);

            AppleHelper appleHelper = new AppleHelper(SynchronizationContext.Current, progressTracker);

            // Get the target device
            USBMUXDDeviceHandler targetDevice = appleHelper.TryListDevices()?.FirstOrDefault(x => x.SerialNumber == _targetUDID);

            if (targetDevice == null)
                _logger.LogError($"Cannot download AFC entries, the target device '{_targetUDID}' was not available", true);

            //Grab entries
            _logger.LogInfo($"\nAttempting to obtain available AFC entries for target device '{_targetUDID}'");
            appleHelper.TargetDevice = targetDevice;

            // A false result is logged without the error flag, and the report is still built from
            // whatever list came back.
            if (!appleHelper.TryBrowseAFC(targetDevice, out List<AFCFileInfoHandler> result, _outputDirectoryPath))
                _logger.LogError($"Cannot download AFC entries for target device '{_targetUDID}', no entries were available");

            TryCreateAFCReport(result, appleHelper, out int directoryCount, out int fileCount);

            appleHelper.TryUpdateAFCDirectoryTimestamps();
        }

        /// <summary>
        /// Writes '&lt;prefix&gt;-report.json' in the output directory as a JSON array of top-level
        /// entries sorted by path. Each entry has its type, created and modified times, a size for
        /// files only, and a nested Children array built by PopulateAFCEntryChildren. Top-level
        /// paths get a leading '/', while nested entries carry only their file name, so a full path
        /// is rebuilt by joining names down the tree.
        /// </summary>
        static void TryCreateAFCReport(List<AFCFileInfoHandler> entries, AppleHelper helper, out int directoryCount, out int fileCount)
        {
            directoryCount = 0;
            fileCount = 0;

            string outputPath = Path.Combine(_outputDirectoryPath, $"{helper.AFCoutputFilePrefix}-report.json");

            JArray rootJA = new JArray();

            foreach (AFCFileInfoHandler entry in entries.OrderBy(x => x.Path))
            {
                JObject entryJO = new JObject
                {
                    new JProperty("Path", $"/{entry.Path}"),
                    new JProperty("Type", entry.IsDirectory ? "Directory" : "File"),
                    new JProperty("Created", entry.CreationTimestamp.ToString()),
                    new JProperty("Modified", entry.ModifiedTimestamp.ToString()),
                };

                if (!entry.IsDirectory)
                    entryJO.Add(new JProperty("Size", entry.Size));

                // Children is added only when there are some, so leaf entries have no Children
                // property at all.
                if (entry.Children.Any())
                {
                    JArray childrenJA = new JArray();

                    // The array is attached before it is filled. JArray is a reference type, so
                    // entries added by the recursion appear inside entryJO.
                    entryJO.Add(new JProperty("Children", childrenJA));
                    PopulateAFCEntryChildren(entry.Children, childrenJA);
                }

                rootJA.Add(entryJO);
            }

            File.WriteAllText(outputPath, rootJA.ToString());
        }

        /// <summary>
        /// Recursively renders child entries into parentJA, ordered by file name. The fields match
        /// the top level except that Path is only the name, so 'Media/DCIM' becomes 'DCIM'.
        /// Recursion goes as deep as the directory tree.
        /// </summary>
        static void PopulateAFCEntryChildren(List<AFCFileInfoHandler> handlers, JArray parentJA)
        {
            foreach (AFCFileInfoHandler child in handlers.OrderBy(x => Path.GetFileName(x.Path)))
            {
                JObject childJO = new JObject
                {
                    new JProperty("Path", $"{Path.GetFileName(child.Path)}"),
                    new JProperty("Type", child.IsDirectory ? "Directory" : "File"),
                    new JProperty("Created", child.CreationTimestamp.ToString()),
                    new JProperty("Modified", child.ModifiedTimestamp.ToString()),
                };

                if (!child.IsDirectory)
                    childJO.Add(new JProperty("Size", child.Size));

                if (child.Children.Any())
                {
                    JArray? childrenJA = new JArray();

                    childJO.Add(new JProperty("Children", childrenJA));
                    PopulateAFCEntryChildren(child.Children, childrenJA);
                }

                parentJA.Add(childJO);
            }
        }

        /// <summary>
        /// Prepares a category-filtered copy of the backup. It checks the backup folder, reads
        /// category names from CategoriesFilter.txt beside the executable, recreates
        /// &lt;output&gt;/&lt;UDID&gt;_filtered and passes that folder to the overload that does
        /// the copying.
        /// </summary>
        static void TryFilterBackupByCategory()
        {
            if (string.IsNullOrEmpty(_targetUDID))
                _logger.LogError($"Cannot filter backup, no target ID was provided", true);

            if (string.IsNullOrEmpty(_outputDirectoryPath))
                _logger.LogError($"Cannot filter backup, no output directory path was provided", true);

            // Stored in the shared field because the overload and its BackupDecryptor read the
            // backup root from there.
            _targetBackupRootPath = Path.Combine(_outputDirectoryPath, _targetUDID);

            //Check backup exists
            try
            {
                if (!Directory.Exists(_targetBackupRootPath))
                    _logger.LogError($"Cannot filter backup, the backup path '{_targetBackupRootPath}' does not exist, or is not accessible");
            }
            catch (Exception ex)
            {
                _logger.LogError($"Cannot filter backup, an exception was thrown checking if the backup path exists - {ex.Message}");
            }

            _logger.LogInfo($"\nAttempting to filter backup for target device '{_targetUDID}'");

            //Get filters
            try
            {
                // AppContext.BaseDirectory ends with a separator, so GetDirectoryName yields the
                // directory itself; 'C:\Tools\App\' gives 'C:\Tools\App'.
                string assemblyPath = Path.GetDirectoryName(AppContext.BaseDirectory);
                string filterCategoriesPath = Path.Combine(assemblyPath, _filterCategoriesFilename);

                if (!Path.Exists(filterCategoriesPath))
                    _logger.LogError($"Cannot filter backup, " +
                        $"the required file '{_filterCategoriesFilename}' was not located at expected path '{filterCategoriesPath}'", true);

                using (StreamReader stream = new StreamReader(File.OpenRead(filterCategoriesPath)))
                {
                    while (true)
                    {
                        string? line = stream.ReadLine();
                        if (line == null)
                            break;

                        // Lines are trimmed before insertion, so ' sms_mms ' and 'sms_mms' count
                        // once. A blank line adds an empty name, which BuildRequiredFilterDomains
                        // reports as unsupported.
                        _filterCategoriesSet.Add(line.Trim());
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"Cannot filter backup, an exception was thrown when attempting to locate the required filters - {ex.Message}");
            }

            //Create output path
            string outputPath = Path.Combine(_outputDirectoryPath, $"{_targetUDID}_filtered");

            try
            {
                // Earlier filtered output is removed so that files from previously chosen
                // categories do not linger.
                if (Directory.Exists(outputPath))
                    Directory.Delete(outputPath, true);

                Directory.CreateDirectory(outputPath);
            }
            catch (Exception ex)
            {
                _logger.LogError($"Cannot filter backup, an exception was thrown attempting to create the filtered output location '{outputPath}' - {ex.Message}", true);
            }

            // Checked after the output folder is created, so an empty category file still leaves
            // an empty _filtered folder behind.
            if (!_filterCategoriesSet.Any())
                _logger.LogError($"Cannot filter backup, no filter categories were specified", true);

            //Try filter
            _logger.LogInfo($"\nFiltering backup on the following categories:\n{string.Join("\n", _filterCategoriesSet)}");
            TryFilterBackupByCategory(outputPath);
        }

        /// <summary>
        /// Walks every Manifest.db row and, for rows whose domain and relative path match a
        /// requested category, copies or decrypts the backup file into extractRootPath under a
        /// device-style path such as /private/var/mobile/&lt;relativePath&gt;. An encrypted
        /// manifest is replaced by a decrypted copy for the query, and that copy is deleted
        /// afterwards. The filtered tree is zipped to &lt;UDID&gt;_filtered.zip when --cfb was
        /// given.
        /// </summary>
        static void TryFilterBackupByCategory(string extractRootPath)
        {
            BackupDecryptor backupDecryptor = new BackupDecryptor(_targetBackupRootPath, extractRootPath, _backupPassword, _logger);
            string? manifestPath = Path.Combine(_targetBackupRootPath, "Manifest.db");//Start path, may need adjusting if encrypted

            bool hasDecryptedManifest = false;
            bool filterIsEncrypted = false;

            try
            {
                if (!File.Exists(manifestPath))
                    _logger.LogError($"Cannot filter backup, the required 'Manifest.db' file was not located at the expected path '{manifestPath}'");

                // Anything that cannot be read as SQLite is taken to be an encrypted manifest.
                if (!manifestPath.IsSQLiteDB())
                {
                    if (!backupDecryptor.TryDecryptManifest(out manifestPath))
                        _logger.LogError($"Cannot filter backup, " +
                       $"the manifest at path '{manifestPath}' could not be decrypted using the provided password", true);

                    // hasDecryptedManifest triggers deleting the temporary manifest at the end,
                    // and filterIsEncrypted makes each file be decrypted rather than copied.
                    hasDecryptedManifest = true;
                    filterIsEncrypted = true;
                }

            }
            catch (Exception ex)
            {
                _logger.LogError($"Cannot filter backup, " +
                    $"an exception was thrown attempting to locate the required file 'Manifest.db' within the path '{_targetBackupRootPath}' - {ex.Message}", true);
            }

            Debug.WriteLine($"\nReading from manifest '{manifestPath}'");

            string query = $"select F.* from FILES as F";

            //Setup filters
            List<FilteredArtefactHandler> domainsToFilter = BuildRequiredFilterDomains();

            // A lazy enumeration, so each FirstOrDefault below walks the backup tree again from
            // the start to find the file named by the fileID.
            IEnumerable<string>? allFiles = Directory.EnumerateFiles(_targetBackupRootPath, "*", SearchOption.AllDirectories);
            // Records fileIDs already written by the plain-copy branch, so a row that matches
            // several filters, such as two HomeDomain categories, is copied once.
            HashSet<string> copiedFileIdSet = new HashSet<string>();

            //Process
            foreach (DataRow row in Utilities.ExecuteSQLQueryChunked(query, manifestPath, 500, false).SelectMany(x => x))
            {
                if (!row.TryGetString("domain", out string? domain))
                    continue;

                //0c/0c4c8299ee649ee48dd7fb90d2fa57b332569af5
                if (!row.TryGetString("fileID", out string? fileID))
                    continue;

                if (!row.TryGetString("relativePath", out string? relativePath))
                  continue;

                //Replace the colons
                relativePath = relativePath.Replace(":", "colon");

                //Avoid iOS directories
                if (string.IsNullOrEmpty(relativePath))
                    continue;

                // The root token chooses the device path below; 'AppDomain-com.example.app' splits
                // into 'AppDomain' and 'com.example.app'.
                if (!domain.TrySplit(out List<string>? domainTokens, "-"))
                    continue;

                string domainRoot = domainTokens.First();

                // Filters are compared with the full domain text, not its root. 'HomeDomain' rows
                // match HomeDomain filters, and 'AppDomain-com.example.app' rows match only a
                // filter built with that bundle. ToList fixes the matches before the loop.
                IEnumerable<FilteredArtefactHandler> filterMatches = domainsToFilter.Where(x => x.Domain.Contains(domain)).ToList();

                if (!filterMatches.Any())
                    continue;

                foreach (FilteredArtefactHandler filterMatch in filterMatches)
                {
                    //Check if we need to further filter (e.g. matched the group but not the relative path within it)
                    if (filterMatch.RelativePaths.Any())
                    {
                        //If one of the relative paths contained within the filter does not equal the relative path here then continue (as we are looking for both)
                        if (!filterMatch.RelativePaths.Any(x => relativePath.Contains(x)))
                            continue;
                    }

                    Debug.WriteLine($"Handle '{relativePath}' ({domain})");

                    // Maps the backup domain root to where its files live on the device.
                    // Bundle-based domains append the last token, so
                    // 'AppDomainGroup-group.com.example.app' gives
                    // '/private/var/mobile/Containers/Shared/AppGroup/group.com.example.app'.
                    switch (domainRoot)
                    {
                        case "HomeDomain":
                        case "MediaDomain":
                        case "HealthDomain":
                        case "WirelessDomain":
                        case "KeychainDomain":
                        case "RootDomain":
                        case "CameraRollDomain":
                            // Several roots share /private/var/mobile, so each file's relative
                            // path, such as Library/SMS/sms.db, decides where it lands.
                            domainRoot = $"/private/var/mobile";
                            break;
                        case "AppDomain":
                            domainRoot = $"/private/var/mobile/Containers/Data/Application/{domainTokens.Last()}";
                            break;
                        case "AppDomainGroup":
                            domainRoot = $"/private/var/mobile/Containers/Shared/AppGroup/{domainTokens.Last()}";
                            break;
                        case "SystemPreferencesDomain":
                            domainRoot = $"/private/var/preferences";
                            break;
                        case "SysSharedContainerDomain":
                            domainRoot = $"/private/var/mobile/Containers/Shared/SystemGroup/{domainTokens.Last()}";
                            break;
                        case "InstallDomain":
                            domainRoot = $"/private/var/installd/Library/Logs/MobileInstallation/{domainTokens.Last()}";
                            break;
                        case "AppDomainPlugin":
                            domainRoot = $"/private/var/plugins/{domainTokens.Last()}";
                            break;
                        default:
                            //Skip if we don't know what the domain indicates
                            continue;
                    }

                    //Path may not exist if user deleted file previously rather than a full backup restore
                    // Check it exists and we can copy it, if not, then copy the next
                    string? filteredExtractFilePath = allFiles.FirstOrDefault(x => Path.GetFileName(x) == fileID);

                    // A manifest row whose file is absent from the backup is skipped.
                    if (filteredExtractFilePath == null)
                        continue;

                    // Worked example: root 'C:\out\X_filtered', domain root '/private/var/mobile'
                    // and 'Library/SMS/sms.db' give
                    // 'C:/out/X_filtered//private/var/mobile/Library/SMS/sms.db'. Backslashes
                    // become forward slashes, and the doubled slash comes from the leading '/' of
                    // the domain root.
                    string iosFilePath = $"{extractRootPath}/{domainRoot}/{relativePath}".Replace("\\", "/");

                    try
                    {
                        // As per iLEAPP, create all required directories, Fix needed backslash for directories with capital letter
                        Directory.CreateDirectory(Path.GetDirectoryName(iosFilePath));

                        //Avoid manifest matches causing duplicate copy, Fix needed backslash for directories with capital letter
                        if (copiedFileIdSet.Contains(fileID))
                            continue;

                        if (!filterIsEncrypted)
                        {
                            // Overwrite is true, so a later matching row can replace an earlier
                            // copy at the same path.
                            File.Copy(filteredExtractFilePath, iosFilePath, true);
                            _logger.LogInfo($"Copying '{filteredExtractFilePath}' to '{iosFilePath}'");
                            copiedFileIdSet.Add(fileID);
                        }
                        else
                        {
                            // Decryption takes the row's 'file' blob along with the source and
                            // target paths. A failure is logged and the loop moves on.
                            if (!backupDecryptor.TryDecryptFile(filteredExtractFilePath, iosFilePath, row.TryGetBlob("file")))
                                _logger.LogError($"Failed to decrypt '{filteredExtractFilePath}' to '{iosFilePath}'");
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure on one file is logged, and processing goes on with the next
                        // filter or row.
                        _logger.LogError($"Failed to copy '{filteredExtractFilePath}' to '{iosFilePath}' - {ex.Message}");
                    }
                }
            }

            //Remove manifest if we decrypted
            if (hasDecryptedManifest)
            {
                // Only the decrypted temporary manifest is deleted; an unencrypted backup's own
                // Manifest.db is left in place.
                File.Delete(manifestPath);
            }

            if (_compressFilteredBackup)
            {
                // The zip sits next to the _filtered folder, and any older one is removed first.
                string zipOutputFile = Path.Combine(_outputDirectoryPath, $"{_targetUDID}_filtered.zip");

                if (File.Exists(zipOutputFile))
                    File.Delete(zipOutputFile);

                // Adds every file under extractRootPath to a new archive and saves it with Deflate
                // compression.
                using var archive = ZipArchive.Create();
                archive.AddAllFromDirectory(extractRootPath);
                archive.SaveTo(zipOutputFile, CompressionType.Deflate);
            }
        }

        /// <summary>
        /// Turns each requested category name into one or more FilteredArtefactHandler entries.
        /// Each entry is a backup domain plus optional relative-path fragments that narrow it; an
        /// empty array keeps every file in that domain. Names are compared after ToLower, so
        /// 'Call_History' works, and an unknown name is logged and adds nothing. Several categories
        /// add the same domain, e.g. sms_mms and calendar both add HomeDomain with different paths,
        /// and each entry is checked on its own.
        /// </summary>
        static List<FilteredArtefactHandler> BuildRequiredFilterDomains()
        {
            List<FilteredArtefactHandler> results = new List<FilteredArtefactHandler>();

            foreach (string categoryName in _filterCategoriesSet)
            {
                switch (categoryName.ToLower())
                {
                    case "call_history":
                        // Relative paths are matched as substrings by the caller, so
                        // 'Library/CallHistoryDB' keeps every file under that folder.
                        results.Add(new FilteredArtefactHandler("HomeDomain", new[] { "Library/CallHistoryDB" }));
                        break;
                    case "sms_mms":
                        results.Add(new FilteredArtefactHandler("HomeDomain", new[] { "Library/SMS" }));
                        break;
                    case "address_book":
                        results.Add(new FilteredArtefactHandler("HomeDomain", new[] { "Library/AddressBook" }));
                        break;
                    case "google_data": // Google 用户数据
                        results.Add(new FilteredArtefactHandler("AppDomain-com.google.GoogleMobile", Array.Empty<string>())); // Google Main
                        results.Add(new FilteredArtefactHandler("AppDomainGroup-group.com.google.GoogleMobile", Array.Empty<string>())); // Google Main - GroupContainers 组容器 (Profile Pics etc)
                        break;
                    case "notes": // Notes备忘录
                        results.Add(new FilteredArtefactHandler("HomeDomain", new[] { "Library/Notes" }));
                        // This category combines a HomeDomain subfolder with whole app and group
                        // domains, mixing both filter styles.
                        results.Add(new FilteredArtefactHandler("AppDomain-com.apple.mobilenotes", Array.Empty<string>()));
                        results.Add(new FilteredArtefactHandler("AppDomainGroup-group.com.apple.notes", Array.Empty<string>()));
                        break;
                    case "accounts": // Accounts账户
                        results.Add(new FilteredArtefactHandler("HomeDomain", new[] { "Library/Accounts" }));
                        break;
                    case "configuration_profiles":
                        results.Add(new FilteredArtefactHandler("SysSharedContainerDomain-systemgroup.com.apple.configurationprofiles", Array.Empty<string>()));
                        break;
                    case "root_preferences":
                        results.Add(new FilteredArtefactHandler("RootDomain", new[] { "Library/Preferences" }));
                        break;
                    case "system_preferences":
                        results.Add(new FilteredArtefactHandler("SystemPreferencesDomain", Array.Empty<string>()));
                        break;
                    case "calendar":
                        results.Add(new FilteredArtefactHandler("HomeDomain", new[] { "Library/Calendar" }));
                        break;
                    case "camera_roll": // Camera Roll相机胶卷
                        results.Add(new FilteredArtefactHandler("CameraRollDomain", Array.Empty<string>()));
                        break;
                    case "voicemail":
                        results.Add(new FilteredArtefactHandler("HomeDomain", new[] { "Library/Voicemail" }));
                        break;
                    case "spring_board":
                        results.Add(new FilteredArtefactHandler("HomeDomain", new[] { "Library/SpringBoard" }));
                        break;
                    case "email":
                        results.Add(new FilteredArtefactHandler("HomeDomain", new[] { "Library/Mail" }));
                        results.Add(new FilteredArtefactHandler("AppDomain-com.google.Gmail", Array.Empty<string>())); // Gmail
                        results.Add(new FilteredArtefactHandler("AppDomainGroup-group.com.google.Gmail", Array.Empty<string>())); // Gmail - GroupContainers 组容器 (Profile Pics etc)
                        break;
                    case "locationd":
                        // The caller places RootDomain files under /private/var/mobile, the same
                        // root as HomeDomain.
                        results.Add(new FilteredArtefactHandler("RootDomain", new[] { "Library/Caches/locationd" }));
                        break;
                    case "pasteboard":
                        // The caller places AppDomainPlugin files under
                        // /private/var/plugins/<bundle> in the filtered output.
                        results.Add(new FilteredArtefactHandler("AppDomainPlugin-com.apple.UserActivity.UASharedPasteboardiOSUI", Array.Empty<string>()));
                        break;
                    case "bluetooth": // Bluetooth蓝牙设备
                        results.Add(new FilteredArtefactHandler("SysSharedContainerDomain-systemgroup.com.apple.bluetooth", Array.Empty<string>()));
                        break;
                    case "mapping":
                        results.Add(new FilteredArtefactHandler("AppDomainGroup-group.com.apple.Maps", Array.Empty<string>()));
                        break;
                    case "health":
                        results.Add(new FilteredArtefactHandler("AppDomain-com.apple.Health", Array.Empty<string>()));
                        results.Add(new FilteredArtefactHandler("AppDomain-com.apple.HealthENBuddy", Array.Empty<string>()));
                        break;
                    case "reddit":
                        results.Add(new FilteredArtefactHandler("AppDomain-com.reddit.Reddit", Array.Empty<string>()));
                        break;
                    case "uber": // Uber优步
                        results.Add(new FilteredArtefactHandler("AppDomain-com.ubercab.UberClient", Array.Empty<string>()));
                        results.Add(new FilteredArtefactHandler("AppDomainGroup-group.com.ubercab.UberClient", Array.Empty<string>()));
                        break;
                    case "browsers": // Browser_Chrome
                        results.Add(new FilteredArtefactHandler("AppDomain-com.google.chrome.ios", Array.Empty<string>())); // Chrome
                        results.Add(new FilteredArtefactHandler("AppDomainGroup-group.com.google.chrome", Array.Empty<string>())); // Chrome - GroupContainers 组容器 (Profile Pics etc)
                        results.Add(new FilteredArtefactHandler("AppDomainGroup-group.com.microsoft.chrome", Array.Empty<string>())); // Bing - GroupContainers 组容器 (Profile Pics etc)
                        // DuckDuckGo
                        results.Add(new FilteredArtefactHandler("AppDomainGroup-group.com.duckduckgo.statistics", Array.Empty<string>())); // DuckDuckGo
                        results.Add(new FilteredArtefactHandler("AppDomainGroup-group.com.duckduckgo.netp", Array.Empty<string>())); // DuckDuckGo
                        results.Add(new FilteredArtefactHandler("AppDomainGroup-group.com.duckduckgo.contentblocker", Array.Empty<string>())); // DuckDuckGo
                        results.Add(new FilteredArtefactHandler("AppDomain-com.duckduckgo.mobile.ios", Array.Empty<string>())); // DuckDuckGo
                        results.Add(new FilteredArtefactHandler("AppDomainGroup-group.com.duckduckgo.bookmarks", Array.Empty<string>())); // DuckDuckGo
                        results.Add(new FilteredArtefactHandler("AppDomainGroup-group.com.duckduckgo.database", Array.Empty<string>())); // DuckDuckGo
                        // Edge
                        results.Add(new FilteredArtefactHandler("AppDomain-com.microsoft.msedge", Array.Empty<string>()));
                        // Safari
                        results.Add(new FilteredArtefactHandler("HomeDomain", new[] { "Library/Safari" }));
                        // This category spans one HomeDomain subfolder as well as many whole app
                        // and group domains.
                        results.Add(new FilteredArtefactHandler("AppDomain-com.apple.mobilesafari", Array.Empty<string>()));
                        // Firefox
                        results.Add(new FilteredArtefactHandler("AppDomain-org.mozilla.ios.Firefox", Array.Empty<string>()));
                        results.Add(new FilteredArtefactHandler("AppDomainGroup-group.org.mozilla.ios.Firefox", Array.Empty<string>()));
                        // Brave Browser
                        results.Add(new FilteredArtefactHandler("AppDomain-com.brave.ios.browser", Array.Empty<string>()));
                        results.Add(new FilteredArtefactHandler("AppDomainGroup-group.com.brave.ios.browser", Array.Empty<string>()));
                        break;
                    case "whatsapp":
                        results.Add(new FilteredArtefactHandler("AppDomain-net.whatsapp.WhatsApp", Array.Empty<string>()));
                        results.Add(new FilteredArtefactHandler("AppDomainGroup-group.net.whatsapp.WhatsApp.private", Array.Empty<string>()));
                        results.Add(new FilteredArtefactHandler("AppDomainGroup-group.net.whatsapp.WhatsApp.shared", Array.Empty<string>()));
                        results.Add(new FilteredArtefactHandler("AppDomainGroup-group.net.whatsapp.WhatsAppSMB.shared", Array.Empty<string>()));
                        break;
                    case "line":
                        results.Add(new FilteredArtefactHandler("AppDomain-jp.naver.line", Array.Empty<string>())); // LINE
                        results.Add(new FilteredArtefactHandler("AppDomainGroup-group.com.linecorp.Line.encrypted.app", Array.Empty<string>())); // LINE - GroupContainers 组容器 (Profile Pics etc)
                        results.Add(new FilteredArtefactHandler("AppDomainGroup-group.com.linecorp.Line.encrypted.share", Array.Empty<string>())); // LINE - GroupContainers 组容器 (Profile Pics etc)
                        results.Add(new FilteredArtefactHandler("AppDomainGroup-group.com.linecorp.line", Array.Empty<string>())); // LINE - GroupContainers 组容器 (Profile Pics etc)
                        break;
                    case "threema":
                        results.Add(new FilteredArtefactHandler("AppDomain-ch.threema.iapp", Array.Empty<string>())); // Threema
                        results.Add(new FilteredArtefactHandler("AppDomainGroup-group.ch.threema", Array.Empty<string>())); // Threema - GroupContainers 组容器 (Profile Pics etc)
                        break;
                    case "facebook_messenger":
                        results.Add(new FilteredArtefactHandler("AppDomain-com.facebook.Facebook", Array.Empty<string>())); // Facebook
                        results.Add(new FilteredArtefactHandler("AppDomainGroup-group.com.facebook.Facebook", Array.Empty<string>())); // Facebook - GroupContainers 组容器 (Profile Pics etc)
                        results.Add(new FilteredArtefactHandler("AppDomainGroup-group.com.facebook.Messenger", Array.Empty<string>())); // Facebook Messenger - GroupContainers 组容器 (Profile Pics etc)
                        results.Add(new FilteredArtefactHandler("AppDomainGroup-group.com.facebook.LightSpeed", Array.Empty<string>()));
                        results.Add(new FilteredArtefactHandler("AppDomainGroup-group.com.facebook.family", Array.Empty<string>()));
                        break;
                    case "kakao_talk": // KakaoTalk
                        results.Add(new FilteredArtefactHandler("AppDomain-com.iwilab.KakaoTalk", Array.Empty<string>())); // KakaoTalk Messenger
                        results.Add(new FilteredArtefactHandler("AppDomainGroup-group.com.iwilab.KakaoTalk", Array.Empty<string>())); // KakaoTalk Messenger - GroupContainers 组容器 (Profile Pics etc)
                        break;
                    case "discord": // Discord 组容器
                        results.Add(new FilteredArtefactHandler("AppDomain-com.hammerandchisel.discord", Array.Empty<string>())); // Discord Messenger
                        results.Add(new FilteredArtefactHandler("AppDomainGroup-group.com.hammerandchisel.discord", Array.Empty<string>())); // Discord Messenger - GroupContainers 组容器 (Profile Pics etc)
                        break;
                    case "twitter":
                        results.Add(new FilteredArtefactHandler("AppDomain-com.atebits.Tweetie2", Array.Empty<string>())); // Twitter
                        results.Add(new FilteredArtefactHandler("AppDomainGroup-group.com.atebits.Tweetie2", Array.Empty<string>())); // Twitter - GroupContainers 组容器 (Profile Pics etc)
                        break;
                    case "instagram":
                        results.Add(new FilteredArtefactHandler("AppDomain-com.burbn.instagram", Array.Empty<string>())); // Instagram
                        results.Add(new FilteredArtefactHandler("AppDomainGroup-group.com.burbn.instagram", Array.Empty<string>())); // Instagram - GroupContainers 组容器 (Profile Pics etc)
                        break;
                    case "microsoft_teams":
                        results.Add(new FilteredArtefactHandler("AppDomain-com.microsoft.skype.teams", Array.Empty<string>())); // Teams
                        results.Add(new FilteredArtefactHandler("AppDomainGroup-group.com.microsoft.skype.teams", Array.Empty<string>())); // Teams - GroupContainers 组容器 (Profile Pics etc)
                        break;
                    case "skype":
                        results.Add(new FilteredArtefactHandler("AppDomain-com.skype.skype", Array.Empty<string>())); // Skype
                        results.Add(new FilteredArtefactHandler("AppDomainGroup-group.com.skype.skype", Array.Empty<string>())); // Skype - GroupContainers 组容器 (Profile Pics etc)
                        break;
                    case "imo":
                        results.Add(new FilteredArtefactHandler("AppDomain-imoimiphone", Array.Empty<string>())); // imo
                        results.Add(new FilteredArtefactHandler("AppDomainGroup-group.im.imo", Array.Empty<string>())); // imo - GroupContainers 组容器 (Profile Pics etc)
                        break;
                    case "mewe":
                        results.Add(new FilteredArtefactHandler("AppDomain-com.mewe", Array.Empty<string>())); // MeWe
                        results.Add(new FilteredArtefactHandler("AppDomainGroup-group.com.mewe", Array.Empty<string>())); // MeWe - GroupContainers 组容器 (Profile Pics etc)
                        break;
                    case "kik":
                        results.Add(new FilteredArtefactHandler("AppDomain-com.kik.chat", Array.Empty<string>())); // Kik
                        results.Add(new FilteredArtefactHandler("AppDomainGroup-group.com.kik.chat", Array.Empty<string>())); // Kik - GroupContainers 组容器 (Profile Pics etc)
                        break;
                    case "mega":
                        results.Add(new FilteredArtefactHandler("AppDomain-mega.ios", Array.Empty<string>())); // MEGA
                        results.Add(new FilteredArtefactHandler("AppDomainGroup-group.mega.ios", Array.Empty<string>())); // MEGA - GroupContainers 组容器 (Profile Pics etc)
                        break;
                    case "viber":
                        results.Add(new FilteredArtefactHandler("AppDomain-com.viber", Array.Empty<string>())); // Viber
                        results.Add(new FilteredArtefactHandler("AppDomainGroup-group.viber.share.container", Array.Empty<string>())); // Viber - GroupContainers 组容器 (Profile Pics etc)
                        break;
                    case "google_chat":
                        results.Add(new FilteredArtefactHandler("AppDomain-com.google.Dynamite", Array.Empty<string>())); // Chat
                        results.Add(new FilteredArtefactHandler("AppDomainGroup-group.com.google.Dynamite", Array.Empty<string>())); // Chat - GroupContainers 组容器 (Profile Pics etc)
                        break;
                    case "google_hangouts":
                        results.Add(new FilteredArtefactHandler("AppDomain-com.google.hangouts", Array.Empty<string>())); // Hangouts
                        results.Add(new FilteredArtefactHandler("AppDomainGroup-group.com.google.hangouts", Array.Empty<string>())); // Hangouts - GroupContainers 组容器 (Profile Pics etc)
                        break;
                    case "google_duo":
                        results.Add(new FilteredArtefactHandler("AppDomain-com.google.Tachyon", Array.Empty<string>())); // Duo
                        results.Add(new FilteredArtefactHandler("AppDomainGroup-group.com.google.Tachyon", Array.Empty<string>())); // Duo - GroupContainers 组容器 (Profile Pics etc)
                        break;
                    case "snapchat": // SNAPCHAT VARIABLES
                        results.Add(new FilteredArtefactHandler("AppDomainGroup-group.snapchat.picaboo", Array.Empty<string>()));
                        break;
                    case "lark":
                        results.Add(new FilteredArtefactHandler("AppDomain-com.larksuite.lark", Array.Empty<string>()));
                        results.Add(new FilteredArtefactHandler("AppDomainGroup-group.com.larksuite.lark", Array.Empty<string>()));
                        break;
                    case "openai":
                        results.Add(new FilteredArtefactHandler("AppDomain-com.openai.chat", Array.Empty<string>()));
                        results.Add(new FilteredArtefactHandler("AppDomainGroup-group.com.openai.chat", Array.Empty<string>()));
                        break;
                    case "telegram":
                        results.Add(new FilteredArtefactHandler("AppDomain-ph.telegra.Telegraph", Array.Empty<string>()));
                        results.Add(new FilteredArtefactHandler("AppDomainGroup-group.ph.telegra.Telegraph", Array.Empty<string>()));
                        break;
                    case "signal":
                        results.Add(new FilteredArtefactHandler("AppDomain-org.whispersystems.signal", Array.Empty<string>()));
                        results.Add(new FilteredArtefactHandler("AppDomainGroup-group.org.whispersystems.signal.group", Array.Empty<string>()));
                        results.Add(new FilteredArtefactHandler("AppDomainGroup-group.org.whispersystems.signal.group.staging", Array.Empty<string>()));
                        break;
                    case "slack":
                        results.Add(new FilteredArtefactHandler("AppDomain-com.tinyspeck.chatlyio", Array.Empty<string>()));
                        results.Add(new FilteredArtefactHandler("AppDomainGroup-group.com.tinyspeck.chatlyio", Array.Empty<string>()));
                        results.Add(new FilteredArtefactHandler("AppDomainGroup-group.chatlyio.NotificationServiceExtensionDefaults", Array.Empty<string>()));
                        results.Add(new FilteredArtefactHandler("AppDomainGroup-group.chatlyio.ShareExtensionShareDefaults", Array.Empty<string>()));
                        break;
                    case "linkedin":
                        results.Add(new FilteredArtefactHandler("AppDomain-com.linkedin.LinkedIn", Array.Empty<string>()));
                        results.Add(new FilteredArtefactHandler("AppDomainGroup-group.com.linkedin.LinkedIn", Array.Empty<string>()));
                        break;
                    case "wickr":
                        results.Add(new FilteredArtefactHandler("AppDomain-com.wickr.pro.prod", Array.Empty<string>()));
                        results.Add(new FilteredArtefactHandler("AppDomainGroup-group.com.wickr.pro.prod", Array.Empty<string>()));
                        break;
                    // An unsupported name is only logged, and the entries from the other
                    // categories are still returned.
                    default:
                        _logger.LogError($"Cannot build required domains for filter category '{categoryName}', please check the documentation for supported filters");
                        break;
                }
            }

            // An empty list means no row can match, so the filtered folder stays empty.
            return results;
        }

        /// <summary>
        /// Turns on backup encryption for the device matching the UDID, using the stored backup
        /// password, and reports failure through the return value and a message rather than
        /// exceptions. The password is checked before the device ID, so with neither set the
        /// message names the password. A device-side error comes back through the ref parameter and
        /// is wrapped, e.g. 'Failed to enable backup encryption (&lt;device message&gt;)'.
        /// </summary>
        static bool TryEnableBackupEncryption(out string error)
        {
            error = null;

            if (string.IsNullOrEmpty(_backupPassword))
            {
                error = $"Cannot enable backup encryption, no password was provided";
                return false;
            }
            else if (string.IsNullOrEmpty(_targetUDID))
            {
                error = $"Cannot enable backup encryption, no target ID was provided";
                return false;
            }

            AppleHelper helper = new AppleHelper(SynchronizationContext.Current, null);
            USBMUXDDeviceHandler targetDevice = helper.TryListDevices().FirstOrDefault(x => x.SerialNumber == _targetUDID);

            if (targetDevice == null)
            {
                error = $"Cannot enable backup encryption, the device '{_targetUDID}' could not be found";
                return false;
            }

            // Both the target device and the key must be set on the helper before
            // TryEnableEncryption runs.
            helper.TargetDevice = targetDevice;
            helper.EncryptionKey = _backupPassword;

            if (!helper.TryEnableEncryption(ref error))
            {
                error = $"Failed to enable backup encryption ({error})";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Mirrors the enable method, with the same checks, the same order and the same message
        /// wrapping. The same password field is handed to the helper as EncryptionKey.
        /// </summary>
        static bool TryDisableBackupEncryption(out string error)
        {
            error = null;

            if (string.IsNullOrEmpty(_backupPassword))
            {
                error = $"Cannot disable backup encryption, no password was provided";
                return false;
            }
            else if (string.IsNullOrEmpty(_targetUDID))
            {
                error = $"Cannot disable backup encryption, no target ID was provided";
                return false;
            }

            AppleHelper helper = new AppleHelper(SynchronizationContext.Current, null);
            USBMUXDDeviceHandler targetDevice = helper.TryListDevices().FirstOrDefault(x => x.SerialNumber == _targetUDID);

            if (targetDevice == null)
            {
                error = $"Cannot disable backup encryption, the device '{_targetUDID}' could not be found";
                return false;
            }

            helper.TargetDevice = targetDevice;
            helper.EncryptionKey = _backupPassword;

            if (!helper.TryDisableEncryption(ref error))
            {
                error = $"Failed to disable backup encryption ({error})";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Creates a device backup under the output directory, either through AppleHelper's
        /// internal code or by consuming the JSON updates streamed from InterOp.TryCreateBackup. In
        /// the streamed path each update is printed, saved to a file named by its Type, appended to
        /// AllReceivedUpdates.json and passed to a tracker when one was given. The
        /// &lt;output&gt;/&lt;UDID&gt; folder is zipped afterwards when --cb was set and a backup
        /// was attempted.
        /// </summary>
        static void TryCreateBackup(ProgressTracker? progressTracker = null)
        {
            if (string.IsNullOrEmpty(_outputDirectoryPath))
                _logger.LogError($"Cannot create backup, no output location was specified", true);

            bool hasBackedUpData = false;

            // TargetDeviceUDID is set for both paths; the internal path also sets TargetDevice
            // below.
            AppleHelper appleHelper = new AppleHelper(SynchronizationContext.Current, _outputDirectoryPath, progressTracker)
            {
                TargetDeviceUDID = _targetUDID,
            };

            if (_useInternalBackupCode)
            {
                if (_isNetworkDevice)
                {
                    // The -n flag decides which connection the device must be listed on. With no
                    // match, TargetDevice is null.
                    appleHelper.TargetDevice = appleHelper.TryListDevices().FirstOrDefault(x => x.SerialNumber == _targetUDID && x.ConnectionType == ConnectionMedium.Network);
                }
                else
                {
                    appleHelper.TargetDevice = appleHelper.TryListDevices().FirstOrDefault(x => x.SerialNumber == _targetUDID && x.ConnectionType == ConnectionMedium.Usb);
                }

                appleHelper.BackupOutputDirectoryPath = _outputDirectoryPath;
                appleHelper.PairRecordsDirectoryPath = _outputDirectoryPath;

                // Set before the call whatever its outcome, so --cb still zips whatever the
                // internal code left in <output>/<UDID>.
                hasBackedUpData = true;
                appleHelper.TryCreateBackupInternal();
            }
            else
            {
                //Main process
                string? fileOutputPath = null;
                // Opened in append mode for each update and never cleared here, so the file keeps
                // growing across runs.
                string allReceivedUpdatesFilePath = Path.Combine(_outputDirectoryPath, $"AllReceivedUpdates.json");

                appleHelper.TryKeepDeviceAwake();

                // Updates arrive lazily as the enumeration advances and nulls are dropped first.
                // Receiving even one update marks the backup as attempted.
                foreach (JObject razorUpdate in InterOp.TryCreateBackup(_targetUDID, _isNetworkDevice, _outputDirectoryPath).Where(x => x != null))
                {
                    hasBackedUpData = true;

                    //Write details
                    fileOutputPath = null;

                    Console.WriteLine(razorUpdate);

                    // The Type value chooses a per-type status file. An unknown type leaves the
                    // path null, so that update is only appended to the combined log and never
                    // reaches the tracker.
                    switch (razorUpdate["Type"]?.ToString())
                    {
                        case "OverallBackupProgress":
                            fileOutputPath = Path.Combine(_outputDirectoryPath, $"OverallBackupProgress.json");
                            break;
                        case "IndividualFileBackupProgress":

                            //Backup currently details
                            fileOutputPath = Path.Combine(_outputDirectoryPath, $"IndividualFileBackupProgress.json");
                            break;
                        case "BackupMode":

                            //Backup mode
                            fileOutputPath = Path.Combine(_outputDirectoryPath, $"BackupMode.json");
                            break;
                        case "BackupComplete":

                            //Backup complete
                            fileOutputPath = Path.Combine(_outputDirectoryPath, $"BackupComplete.json");
                            break;
                        case "Error":

                            //Backup error
                            fileOutputPath = Path.Combine(_outputDirectoryPath, $"BackupError.json");
                            break;
                    }

                    if (progressTracker != null && !string.IsNullOrEmpty(fileOutputPath))
                    {
                        progressTracker.SubOperation = razorUpdate["Type"]?.ToString();
                        progressTracker.UpdateProgress(razorUpdate);
                    }

                    if (fileOutputPath != null)
                    {
                        // FileMode.Create replaces the file each time, so
                        // OverallBackupProgress.json, for example, holds only the latest update of
                        // its type. FileShare.Read lets other processes read the file while it is
                        // being written.
                        using (FileStream backupProgressFileStream = new FileStream(fileOutputPath, FileMode.Create, FileAccess.Write, FileShare.Read))
                        {
                            using (StreamWriter progressWriter = new StreamWriter(backupProgressFileStream, System.Text.Encoding.UTF8))
                            {
                                progressWriter.Write($"{razorUpdate}");
                            }
                        }
                    }

                    if (razorUpdate != null)
                    {
                        using (StreamWriter allReceivedUpdatesWriter = new StreamWriter(allReceivedUpdatesFilePath, true))
                        {
                            // JObject.ToString produces indented JSON, so each update spans
                            // several lines and is followed by a single newline.
                            allReceivedUpdatesWriter.Write($"{razorUpdate}\n");
                        }
                    }
                }
            }

            // Zipping needs both --cb and a backup attempt, and the backup folder must also exist.
            if (_compressBackup & hasBackedUpData)
            {
                try
                {
                    string backupDirectory = Path.Combine(_outputDirectoryPath, $"{_targetUDID}");

                    if (Directory.Exists(backupDirectory))
                    {
                        string zipOutputPath = Path.Combine(_outputDirectoryPath, $"{_targetUDID}.zip");

                        if (File.Exists(zipOutputPath))
                            File.Delete(zipOutputPath);

                        using var zipArchive = ZipArchive.Create();

                        zipArchive.AddAllFromDirectory(backupDirectory);
                        zipArchive.SaveTo(zipOutputPath, CompressionType.Deflate);


                    }
                }
                catch (Exception ex)
                {
                    // Compression errors are only logged, and the backup folder itself is left as
                    // it is.
                    _logger.LogError($"Failed to compress backup - {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Lists devices through InterOp, filtered to the given UDID when one was set. Each listed
        /// device is then enriched with details from an AppleHelper listing matched by serial
        /// number. The JSON is written to Devices.json, or logged when no output directory was
        /// given. Returns false only when the InterOp listing fails, and then nothing is written.
        /// </summary>
        static bool TryListDevices()
        {
            bool result = false;

            List<string> filters = new List<string>();

            if (!string.IsNullOrEmpty(_targetUDID))
                filters.Add(_targetUDID);

            //Grab devices
            if (InterOp.TryListDevices(out JObject? resultJO, filters))
            {
                AppleHelper appleHelper = new AppleHelper(SynchronizationContext.Current, null);

                List<USBMUXDDeviceHandler>? appleDevices = appleHelper.TryListDevices()?.ToList();
                // Holds references into resultJO's arrays, so properties set on these objects
                // appear in the JSON that is written at the end.
                List<JObject> targetIDeviceSubsetJA = new List<JObject>();

                if (resultJO.TryGetValue("USB devices", out JToken usbDeviceToken) && usbDeviceToken is JArray)
                    foreach (JObject deviceJO in ((JArray)usbDeviceToken).Where(x => x is JObject))
                        targetIDeviceSubsetJA.Add(deviceJO);

                if (resultJO.TryGetValue("Network devices", out JToken networkDeviceToken) && networkDeviceToken is JArray)
                    foreach (JObject deviceJO in ((JArray)networkDeviceToken).Where(x => x is JObject))
                        targetIDeviceSubsetJA.Add(deviceJO);

                // Shared across devices and passed by ref, but the property is only written when
                // the check succeeds, so a failed check adds no value.
                bool backupEncryptionEnabled = false;

                // Add any missing properties
                foreach (JObject deviceJO in targetIDeviceSubsetJA)
                {
                    if (!deviceJO.TryGetValue("ID", out JToken ID))
                        continue;

                    // The InterOp 'ID' is matched against SerialNumber. A device missing from the
                    // helper's list keeps only its original properties.
                    USBMUXDDeviceHandler appleDevice = appleDevices.FirstOrDefault(x => x.SerialNumber == ID.ToString());

                    if (appleDevice == null)
                        continue;

                    deviceJO["DeviceClass"] = appleDevice.DeviceClass;
                    deviceJO["DeviceName"] = appleDevice.DeviceName;
                    deviceJO["DieID"] = appleDevice.DieID;
                    deviceJO["ProductName"] = appleDevice.ProductName;
                    deviceJO["ProductType"] = appleDevice.ProductType;
                    deviceJO["HumanReadableProductVersionString"] = appleDevice.HumanReadableProductVersionString;
                    // Starts as false and becomes true below only if a pair record file exists.
                    deviceJO["TrustEstablished"] = false;

                    // Every enriched device gets an empty PowerInfo object.
                    deviceJO.Add(new JProperty("PowerInfo", new JObject()));

                    //Don't wish to break previous references when swapping between libraries
                    InterOp.TryGetDiskUsageInformation(deviceJO, appleDevice);
                    InterOp.TryGetInstalledApplicationInformation(deviceJO, appleDevice);
                    InterOp.TryQueryInfoDomains(deviceJO, appleDevice);

                    //Add backup encryption status
                    appleHelper.TargetDevice = appleDevice;

                    // TargetDevice is reassigned for each device before the encryption check, so
                    // one helper serves every device in turn.
                    if (appleHelper.TryCheckDeviceBackupEncryptionStatus(ref backupEncryptionEnabled))
                        deviceJO["BackupEncryptionEnabled"] = backupEncryptionEnabled;

                    //Try check for trust
                    try
                    {
                        // The pair record is looked up at a fixed Windows path,
                        // C:\ProgramData\Apple\Lockdown\<serial>.plist. The file's presence alone
                        // counts as established trust.
                        string pairRecordPath = Path.Combine(
                            "C:",
                            "ProgramData",
                            "Apple",
                            "Lockdown",
                            $"{appleDevice.SerialNumber}.plist"
                            );

                        if (File.Exists(pairRecordPath))
                            deviceJO["TrustEstablished"] = true;
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError($"Failed to check for established trust for device '{appleDevice.SerialNumber}' ({ex.Message})");
                    }
                }

                if (!string.IsNullOrEmpty(_outputDirectoryPath))
                {

                    string outputPath = Path.Combine(_outputDirectoryPath, "Devices.json");

                    try
                    {
                        // Written as UTF-8, replacing any earlier Devices.json.
                        File.WriteAllText(outputPath, resultJO.ToString(), System.Text.Encoding.UTF8);
                        _logger.LogInfo($"Device information written to '{outputPath}'");
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError($"Failed to write information on available iDevices ({ex.Message})");
                    }
                }
                else
                {
                    _logger.LogInfo($"No output directory specified, please specify an output directory to save device information");
                    _logger.LogInfo(resultJO.ToString());
                }

                result = true;
            }

            return result;
        }
    }
}

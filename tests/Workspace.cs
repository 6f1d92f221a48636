/*
 * Gives each test a temporary root with devices, out and bin folders, runs the built Program.dll
 * as a child process against it, and deletes the root on Dispose. IDEVICE_STUB_DIR points the
 * programs in stubs/bin at the devices folder. PATH lists the root's bin first, so a single test
 * can replace one program. Tests call AddDevice before Run and read results with OutputFile.
 */
using System.Diagnostics;
using Claunia.PropertyList;

namespace Tests;

/// <summary>
/// A temporary folder holding stand-in device folders (IDEVICE_STUB_DIR) and an output folder,
/// and a way to run the built program against them, with its own bin/ and then stubs/bin first on PATH.
/// </summary>
sealed class Workspace : IDisposable
{
    /// <summary>
    /// Looked up once for all instances; if no stubs/bin exists above the test binaries, the type
    /// fails to initialise and every test that uses it fails.
    /// </summary>
    static readonly string StubPrograms = FindStubPrograms();

    /// <summary>
    /// Each instance gets a new, uniquely named folder, so tests running in parallel do not share
    /// files.
    /// </summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("program-tests-").FullName;
    public string Devices => Path.Combine(Root, "devices");
    /// <summary>
    /// Not created here; tests pass it to the program with -o.
    /// </summary>
    public string Output => Path.Combine(Root, "out");

    public string Programs => Path.Combine(Root, "bin");

    public string DeviceFolder(string udid) => Path.Combine(Devices, udid);

    /// <summary>Writes a device folder with a Device.plist holding what the program reads.</summary>
    public string AddDevice(string udid, string connection = "USB", string simGid1 = "FF")
    {
        NSDictionary sim = new NSDictionary { { "CFBundleIdentifier", "com.apple.Carrier" }, { "SIMGID1", simGid1 } };
        NSDictionary values = new NSDictionary
        {
            { "DeviceClass", "iPhone" }, { "DeviceName", $"Phone {udid}" }, { "DieID", "1234" },
            { "ProductName", "iPhone OS" }, { "ProductType", "iPhone12,1" },
            { "HumanReadableProductVersionString", "17.4" }, { "SerialNumber", $"SN{udid}" },
            { "BatteryCurrentCapacity", 80 }, { "BatteryIsCharging", true }, { "HasBattery", true },
            { "CarrierBundleInfoArray", new NSArray(sim) },
            { "WillEncrypt", false }, { "EnableWifiConnections", false },
        };
        // The metadata is stored as a binary plist inside a data value, not as a nested
        // dictionary.
        NSDictionary metadata = new NSDictionary { { "itemName", "Notes" }, { "softwareVersionExternalIdentifier", 42 } };
        NSDictionary application = new NSDictionary
        {
            { "CFBundleIdentifier", "com.example.notes" }, { "CFBundleExecutable", "Notes" },
            { "iTunesMetadata", new NSData(BinaryPropertyListWriter.WriteToArray(metadata)) },
        };
        NSDictionary device = new NSDictionary
        {
            { "ConnectionType", connection }, { "Values", values },
            { "DiskUsage", new NSDictionary { { "TotalDiskCapacity", 64000000000 } } },
            { "Applications", new NSArray(application) },
        };

        string folder = DeviceFolder(udid);
        Directory.CreateDirectory(folder);
        PropertyListParser.SaveAsXml(device, new FileInfo(Path.Combine(folder, "Device.plist")));
        // Returned so a caller can add files, such as a Backup folder, next to Device.plist.
        return folder;
    }

    /// <summary>
    /// Runs `dotnet Program.dll ARGS` here; gives its exit code and all it printed. A run that
    /// takes over two minutes is killed.
    /// </summary>
    public (int ExitCode, string Output) Run(params string[] args)
    {
        ProcessStartInfo start = new ProcessStartInfo("dotnet")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = Root,
        };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Program.dll"));
        foreach (string arg in args)
            start.ArgumentList.Add(arg);
        // The order is bin, then stubs/bin, then the inherited PATH, so a script a test writes to
        // bin wins over a program of the same name in stubs/bin.
        start.Environment["PATH"] = Programs + Path.PathSeparator + StubPrograms + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
        start.Environment["IDEVICE_STUB_DIR"] = Devices;

        using Process process = Process.Start(start)!;
        // Both streams are read at the same time before waiting, so a child that fills one pipe is
        // not stalled while the other is drained or while this waits for exit.
        Task<string> errors = process.StandardError.ReadToEndAsync();
        Task<string> output = process.StandardOutput.ReadToEndAsync();
        if (!process.WaitForExit(TimeSpan.FromMinutes(2)))
            process.Kill(true);
        // Waiting again with no timeout lets the redirected streams reach their end before
        // ExitCode and the read results are used.
        process.WaitForExit();
        // Standard output comes first and standard error after it, joined rather than interleaved,
        // so text searches cover both.
        return (process.ExitCode, output.Result + errors.Result);
    }

    public string OutputFile(string name) => File.ReadAllText(Path.Combine(Output, name));

    /// <summary>Every file under the folder, relative to it, in ordinal order.</summary>
    public static IEnumerable<string> FilesUnder(string folder) =>
        Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Select(x => Path.GetRelativePath(folder, x)).Order(StringComparer.Ordinal);

    static string FindStubPrograms()
    {
        for (DirectoryInfo? folder = new DirectoryInfo(AppContext.BaseDirectory); folder != null; folder = folder.Parent)
            if (Directory.Exists(Path.Combine(folder.FullName, "stubs", "bin")))
                return Path.Combine(folder.FullName, "stubs", "bin");

        throw new DirectoryNotFoundException("stubs/bin was not found above the test's folder");
    }

    public void Dispose() => Directory.Delete(Root, true);
}

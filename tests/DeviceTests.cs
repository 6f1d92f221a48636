/*
 * Runs the built program's device listing, advanced-information and service-restart commands
 * against device folders written by Workspace.AddDevice, then reads the JSON it writes to the
 * output folder or prints. The expected values are the ones AddDevice puts in Device.plist, so
 * changing that plist means changing these asserts.
 */
using Newtonsoft.Json.Linq;

namespace Tests;

public class DeviceTests
{
    [Fact]
    public void NoArguments_ShowsUsage_AndExits255()
    {
        using Workspace workspace = new Workspace();

        var (exitCode, output) = workspace.Run();

        Assert.Equal(255, exitCode);
        Assert.Contains("Usage:", output);
        Assert.Contains("--afc --apple-file-conduit", output);
    }

    [Fact]
    public void ListDevices_WritesEachDeviceUnderItsMedium()
    {
        using Workspace workspace = new Workspace();
        workspace.AddDevice("USB1");
        // NET1 gets SIMGID1 "E1" while USB1 keeps the default "FF"; the two SIM assertions at the
        // end depend on this difference.
        workspace.AddDevice("NET1", "Network", simGid1: "E1");

        workspace.Run("-l", "-o", workspace.Output);

        JObject devices = JObject.Parse(workspace.OutputFile("Devices.json"));
        JObject usb = (JObject)devices["USB devices"]!.Single();
        JObject network = (JObject)devices["Network devices"]!.Single();
        Assert.Equal("USB1", (string?)usb["ID"]);
        Assert.Equal("NET1", (string?)network["ID"]);
        // "Phone USB1" follows AddDevice's "Phone {udid}" pattern; the battery value is written as
        // the integer 80 but is expected back as the string "80".
        Assert.Equal("Phone USB1", (string?)usb["DeviceName"]);
        Assert.Equal("iPhone12,1", (string?)usb["ProductType"]);
        Assert.Equal("80", (string?)usb["PowerInfo"]!["BatteryCurrentCapacity"]);
        Assert.Equal(64000000000, (long)usb["DiskUsage"]!["TotalDiskCapacity"]!);
        JToken application = usb["InstalledApplications"]!.Single();
        Assert.Equal("com.example.notes", (string?)application["BundleID"]);
        Assert.Equal("Notes", (string?)application["BundleExecutable"]);
        // VersionExternalID and itemName come from the iTunesMetadata binary plist, which is
        // stored as data inside the application entry.
        Assert.Equal("42", (string?)application["VersionExternalID"]);
        Assert.Equal("Notes", (string?)application["itemName"]);
        Assert.False((bool)usb["BackupEncryptionEnabled"]!);
        // A two-character SIMGID1 starting with 'E' marks the SIM as not physical.
        Assert.True((bool)usb["SIMCards"]![0]!["IsPhysicalSIM"]!);
        Assert.False((bool)network["SIMCards"]![0]!["IsPhysicalSIM"]!);
    }

    [Fact]
    public void ListDevices_WhenIdeviceIdFloodsStandardError_StillFinishes()
    {
        using Workspace workspace = new Workspace();
        workspace.AddDevice("USB1");
        // A file in workspace.Programs is found before stubs/bin on PATH, so this script takes the
        // place of the idevice_id.exe there.
        string idevice_id = Path.Combine(workspace.Programs, "idevice_id.exe");
        Directory.CreateDirectory(workspace.Programs);
        // The script writes a million zero bytes to standard error, more than a pipe usually
        // buffers, before it prints the device line. If nothing drains that stream, the script
        // blocks and the run ends only at Workspace.Run's two-minute kill.
        File.WriteAllText(idevice_id, "#!/usr/bin/env bash\nhead -c 1000000 /dev/zero >&2\necho 'USB1 (USB)'\n");
        // Without the execute bit the script could not be started through PATH.
        File.SetUnixFileMode(idevice_id, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        var (exitCode, _) = workspace.Run("-l", "-o", workspace.Output);

        Assert.Equal(0, exitCode);
        Assert.Equal("USB1", (string?)JObject.Parse(workspace.OutputFile("Devices.json"))["USB devices"]!.Single()["ID"]);
    }

    [Fact]
    public void ListDevices_WithFilterAndNoOutput_PrintsThatDeviceAlone()
    {
        using Workspace workspace = new Workspace();
        workspace.AddDevice("USB1");
        workspace.AddDevice("USB2");

        var (_, output) = workspace.Run("-l", "-u", "USB2");

        // No -o is given, so the JSON goes to the console; parsing starts at the first brace to
        // skip any text printed before it.
        JObject devices = JObject.Parse(output.Substring(output.IndexOf('{')));
        Assert.Equal("USB2", (string?)devices["USB devices"]!.Single()["ID"]);
        Assert.Empty(devices["Network devices"]!);
    }

    [Fact]
    public void AdvancedDeviceInfo_WritesEveryValueSortedByKey()
    {
        using Workspace workspace = new Workspace();
        workspace.AddDevice("USB1");

        workspace.Run("--adi", "-u", "USB1", "-o", workspace.Output);
        // The second run has no -o, so the same information is printed instead of written.
        var (_, printed) = workspace.Run("--adi", "-u", "USB1");

        JObject info = JObject.Parse(workspace.OutputFile("USB1-Advanced-Information.json"));
        List<string> keys = info.Properties().Select(x => x.Name).ToList();
        // AddDevice writes 13 entries under Values, so every one of them must come through.
        Assert.Equal(13, keys.Count);
        // Order() uses the default string comparer, so the file's keys must already be in that
        // order.
        Assert.Equal(keys.Order(), keys);
        Assert.Equal("Phone USB1", (string?)info["DeviceName"]);
        Assert.Equal("FF", (string?)info["CarrierBundleInfoArray"]![0]!["SIMGID1"]);
        Assert.Contains("\"DeviceName\": \"Phone USB1\"", printed);
    }

    [Fact]
    public void AdvancedDeviceInfo_UnknownDevice_IsReported()
    {
        using Workspace workspace = new Workspace();
        workspace.AddDevice("USB1");

        var (_, output) = workspace.Run("--adi", "-u", "MISSING", "-o", workspace.Output);

        Assert.Contains("the target device 'MISSING' was not available", output);
        Assert.False(File.Exists(Path.Combine(workspace.Output, "MISSING-Advanced-Information.json")));
    }

    [Fact]
    public void RestartServices_StopsThenStartsTheService()
    {
        using Workspace workspace = new Workspace();

        var (_, output) = workspace.Run("--rs");

        int stopped = output.IndexOf("Apple Mobile Device Service service was stopped");
        int started = output.IndexOf("Apple Mobile Device Service service was started");
        // Passing output as the message shows the whole printed text when the order check fails.
        Assert.True(stopped >= 0 && started > stopped, output);
    }
}

/*
 * Checks the program's commands that turn backup encryption and Wifi backups on and off. Each
 * change is confirmed by reading the state back in a later run, not only by the report of the run
 * that made it. The helpers run with -o and parse the JSON left in the output folder, so each call
 * overwrites the file the previous call wrote.
 */
using Newtonsoft.Json.Linq;

namespace Tests;

public class EncryptionAndWifiTests
{
    static bool EncryptionEnabled(Workspace workspace, string udid)
    {
        workspace.Run("-l", "-u", udid, "-o", workspace.Output);
        // Reads the first USB entry, so this helper suits only a device added with the USB
        // connection.
        return (bool)JObject.Parse(workspace.OutputFile("Devices.json"))["USB devices"]![0]!["BackupEncryptionEnabled"]!;
    }

    static JObject EncryptionResult(Workspace workspace, params string[] args)
    {
        workspace.Run(args.Concat(new[] { "-o", workspace.Output }).ToArray());
        return JObject.Parse(workspace.OutputFile("EncryptionChangeResult.json"));
    }

    static string WifiValue(Workspace workspace, string udid)
    {
        workspace.Run("--adi", "-u", udid, "-o", workspace.Output);
        // Newtonsoft turns the JSON boolean into "True" or "False", which is why the tests compare
        // against capitalised strings.
        return (string)JObject.Parse(workspace.OutputFile($"{udid}-Advanced-Information.json"))["EnableWifiConnections"]!;
    }

    [Fact]
    public void EnableEncryption_TurnsItOn_AndRefusesASecondTime()
    {
        using Workspace workspace = new Workspace();
        workspace.AddDevice("USB1");

        JObject first = EncryptionResult(workspace, "--ee", "secret", "-u", "USB1");
        Assert.Equal("Enable", (string?)first["EncryptionMode"]);
        Assert.True((bool)first["Success"]!);
        Assert.True(EncryptionEnabled(workspace, "USB1"));
        // The change must be saved back into Device.plist, still as an XML plist.
        Assert.StartsWith("<?xml", File.ReadAllText(Path.Combine(workspace.DeviceFolder("USB1"), "Device.plist")));

        // Without -o the second result is printed instead of written.
        var (_, printed) = workspace.Run("--ee", "secret", "-u", "USB1");
        Assert.Contains("\"Success\": false", printed);
        Assert.Contains("Failed to enable backup encryption (Backup encryption is already enabled)", printed);
    }

    [Fact]
    public void EnableEncryption_WithoutDevice_GivesTheProgramsError()
    {
        using Workspace workspace = new Workspace();
        workspace.AddDevice("USB1");

        // No -u is given, so the result must be a failure that carries the program's own message.
        JObject result = EncryptionResult(workspace, "--ee", "secret");

        Assert.False((bool)result["Success"]!);
        Assert.Equal("Cannot enable backup encryption, no target ID was provided", (string?)result["Error"]);
    }

    [Fact]
    public void DisableEncryption_NeedsThePasswordThatEnabledIt()
    {
        using Workspace workspace = new Workspace();
        workspace.AddDevice("USB1");
        workspace.Run("--ee", "secret", "-u", "USB1");

        JObject wrong = EncryptionResult(workspace, "--de", "guess", "-u", "USB1");
        Assert.False((bool)wrong["Success"]!);
        // A wrong password must leave encryption on.
        Assert.True(EncryptionEnabled(workspace, "USB1"));

        JObject right = EncryptionResult(workspace, "--de", "secret", "-u", "USB1");
        Assert.Equal("Disable", (string?)right["EncryptionMode"]);
        Assert.True((bool)right["Success"]!);
        Assert.False(EncryptionEnabled(workspace, "USB1"));
    }

    [Fact]
    public void EnableWifi_OnOneOrEveryUsbDevice()
    {
        using Workspace workspace = new Workspace();
        workspace.AddDevice("USB1");
        workspace.AddDevice("USB2");
        workspace.AddDevice("USB3");
        workspace.AddDevice("NET1", "Network");

        // Success is judged first by the absence of "Failed" in the output, then by reading the
        // value back.
        Assert.DoesNotContain("Failed", workspace.Run("--ew", "-u", "USB1", "-t", "5").Output);
        Assert.Equal("True", WifiValue(workspace, "USB1"));
        Assert.Equal("False", WifiValue(workspace, "USB2"));

        // A device that is not on USB cannot be enabled.
        Assert.Contains("Failed to enable Wifi backups for device 'NET1'", workspace.Run("--ew", "-u", "NET1", "-t", "5").Output);

        // The target "*" reaches every USB device, but the last assertion checks that it leaves
        // the network device off.
        workspace.Run("--ew", "-u", "*", "-t", "5");
        Assert.Equal("True", WifiValue(workspace, "USB2"));
        Assert.Equal("True", WifiValue(workspace, "USB3"));
        Assert.Equal("False", WifiValue(workspace, "NET1"));
    }

    [Fact]
    public void DisableWifi_TurnsItOff_AndReportsAnUnknownDevice()
    {
        using Workspace workspace = new Workspace();
        workspace.AddDevice("USB1");
        workspace.Run("--ew", "-u", "USB1", "-t", "5");

        var (_, output) = workspace.Run("--dw", "-u", "USB1");
        Assert.Contains("Successfully disabled Wifi backups for device 'USB1'", output);
        Assert.Equal("False", WifiValue(workspace, "USB1"));

        Assert.Contains("Failed to disable Wifi backups for device 'MISSING'", workspace.Run("--dw", "-u", "MISSING").Output);
        // With no -u at all, the program reports the missing ID instead.
        Assert.Contains("no device ID was provided", workspace.Run("--dw").Output);
    }
}

/*
 * Checks the program's backup command end to end. Each test builds a workspace with one device
 * whose Backup folder holds five files, runs the built program with backup arguments, and compares
 * what appears in the output folder. The setup, the copy check, the zip check and the update count
 * all read BackupFiles, so editing that list changes every test together.
 */
using System.IO.Compression;
using Newtonsoft.Json.Linq;

namespace Tests;

public class BackupTests
{
    /// <summary>
    /// Relative paths under the device's Backup folder; two of them share cd, so a nested folder
    /// has to be created and copied.
    /// </summary>
    static readonly string[] BackupFiles = { "Manifest.db", "Manifest.plist", "ab/ab01", "cd/cd02", "cd/cd03" };

    static Workspace WithBackedUpDevice(string udid, string connection = "USB")
    {
        Workspace workspace = new Workspace();
        string backup = Path.Combine(workspace.AddDevice(udid, connection), "Backup");
        foreach (string file in BackupFiles)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(backup, file))!);
            // Each file is over 900 bytes and starts with its own path, so two files swapped in
            // the copy would fail the comparison.
            File.WriteAllText(Path.Combine(backup, file), $"contents of {file} " + new string('x', 900));
        }
        return workspace;
    }

    static void AssertHoldsBackup(Workspace workspace, string udid)
    {
        // Each source file is compared with its copy at Output/udid/path; a missing copy makes
        // ReadAllText throw, which fails the test.
        foreach (string file in BackupFiles)
            Assert.Equal(File.ReadAllText(Path.Combine(workspace.DeviceFolder(udid), "Backup", file)),
                File.ReadAllText(Path.Combine(workspace.Output, udid, file)));
    }

    static void AssertZipHoldsBackup(Workspace workspace, string udid)
    {
        using ZipArchive zip = ZipFile.OpenRead(Path.Combine(workspace.Output, $"{udid}.zip"));
        // Only entry names are compared, not contents; both sides are sorted and backslashes
        // become slashes, so neither entry order nor the archive's separator matters.
        Assert.Equal(BackupFiles.OrderBy(x => x), zip.Entries.Select(x => x.FullName.Replace('\\', '/')).OrderBy(x => x));
    }

    [Fact]
    public void Backup_ThroughTheTool_CopiesTheBackupAndWritesItsUpdates()
    {
        using Workspace workspace = WithBackedUpDevice("USB1");

        workspace.Run("-b", "-u", "USB1", "-o", workspace.Output, "--cb");

        AssertHoldsBackup(workspace, "USB1");
        AssertZipHoldsBackup(workspace, "USB1");
        Assert.Equal("Full", (string?)JObject.Parse(workspace.OutputFile("BackupMode.json"))["Value"]);
        Assert.True((bool)JObject.Parse(workspace.OutputFile("BackupComplete.json"))["DidCompleteSuccessfully"]!);
        JObject file = JObject.Parse(workspace.OutputFile("IndividualFileBackupProgress.json"));
        Assert.Equal("100%", (string?)file["PercentageComplete"]);
        Assert.Equal((string?)file["TotalTransfer"], (string?)file["CurrentTransfer"]);
        Assert.Equal("100", (string?)JObject.Parse(workspace.OutputFile("OverallBackupProgress.json"))["PercentageComplete"]);
        // One update for each line the tool printed: the mode, two per file and the closing line.
        string[] updates = workspace.OutputFile("AllReceivedUpdates.json").Split("}\n", StringSplitOptions.RemoveEmptyEntries);
        // With five files this is 2 + 2 * 5 = 12; RemoveEmptyEntries drops the empty piece left
        // after the final }\n.
        Assert.Equal(2 + 2 * BackupFiles.Length, updates.Length);
    }

    [Fact]
    public void Backup_ThroughTheTool_OfAnUnknownDevice_WritesTheToolsError()
    {
        using Workspace workspace = WithBackedUpDevice("USB1");

        workspace.Run("-b", "-u", "MISSING", "-o", workspace.Output);

        Assert.StartsWith("ERROR:", (string?)JObject.Parse(workspace.OutputFile("BackupError.json"))["Error"]);
        // A failed run must not also leave a completion file.
        Assert.False(File.Exists(Path.Combine(workspace.Output, "BackupComplete.json")));
    }

    [Fact]
    public void Backup_ThroughInternalCode_CopiesTheBackup()
    {
        using Workspace workspace = WithBackedUpDevice("USB1");

        workspace.Run("-b", "--ibc", "-u", "USB1", "-o", workspace.Output, "--cb");

        AssertHoldsBackup(workspace, "USB1");
        AssertZipHoldsBackup(workspace, "USB1");
    }

    [Fact]
    public void Backup_ThroughInternalCode_TakesTheMediumThatNetworkNames()
    {
        using Workspace workspace = WithBackedUpDevice("NET1", "Network");

        var (_, output) = workspace.Run("-b", "--ibc", "-u", "NET1", "-o", workspace.Output);
        // Without -n the network device is refused and no output folder is made for it; the same
        // command with -n then copies its backup.
        Assert.Contains("Cannot create backup", output);
        Assert.False(Directory.Exists(Path.Combine(workspace.Output, "NET1")));

        workspace.Run("-b", "--ibc", "-n", "-u", "NET1", "-o", workspace.Output);
        AssertHoldsBackup(workspace, "NET1");
    }
}

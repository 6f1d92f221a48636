/*
 * Builds one device that has a password-protected backup and one AFC file, runs the advanced
 * logical image with --ali and with --alic --ibc, and checks the resulting folder with the shared
 * AssertHoldsTheImage. That check covers the backup copy, the AFC copy, the decrypted application
 * documents, the device information, the AFC report and the final progress state. A run without
 * --bp must create no image folder.
 */
using System.IO.Compression;
using Newtonsoft.Json.Linq;

namespace Tests;

public class AdvancedLogicalImageTests
{
    static Workspace WithDevice()
    {
        Workspace workspace = new Workspace();
        string device = workspace.AddDevice("USB1");
        // The backup is written with the password "secret", which the passing tests hand over
        // through --bp.
        EncryptedBackup.Sample().Write(Path.Combine(device, "Backup"), "secret");
        Directory.CreateDirectory(Path.Combine(device, "AFC", "Downloads"));
        File.WriteAllText(Path.Combine(device, "AFC", "Downloads", "a.txt"), "downloaded");
        return workspace;
    }

    static void AssertHoldsTheImage(Workspace workspace)
    {
        string image = Path.Combine(workspace.Output, "USB1-Advanced-Logical");
        string noteID = EncryptedBackup.FileID("AppDomain-com.example.notes", "Documents/note.txt");
        Assert.Equal(File.ReadAllBytes(Path.Combine(workspace.DeviceFolder("USB1"), "Backup", "Manifest.db")),
            File.ReadAllBytes(Path.Combine(image, "Backup", "Manifest.db")));
        // A backup file is stored under a folder named by the first two characters of its FileID.
        Assert.True(File.Exists(Path.Combine(image, "Backup", noteID.Substring(0, 2), noteID)));
        Assert.Equal("downloaded", File.ReadAllText(Path.Combine(image, "AFC", "Downloads", "a.txt")));
        Assert.Equal("note", File.ReadAllText(Path.Combine(image, "Application Documents", "com.example.notes", "Documents", "note.txt")));
        Assert.Equal("Phone USB1", (string?)JObject.Parse(File.ReadAllText(Path.Combine(image, "Device Information", "DeviceInfo.json")))["DeviceName"]);
        Assert.Equal("/Downloads", (string?)JArray.Parse(File.ReadAllText(Path.Combine(image, "Reports", "AFC-report.json")))[0]["Path"]);

        // The stub ProgressTracker rewrites the whole file on each update, so this check reads the
        // last state written, which must be the completed overall status.
        JObject progress = JObject.Parse(workspace.OutputFile("OverallAdvancedLogicalImageProgress.json"));
        Assert.Equal("OverallStatus", (string?)progress["Operation"]);
        Assert.Equal("Complete", (string?)progress["SubOperation"]);
    }

    [Fact]
    public void AdvancedLogicalImage_LaysOutBackupAFCDocumentsAndInformation()
    {
        using Workspace workspace = WithDevice();

        workspace.Run("--ali", "-u", "USB1", "-o", workspace.Output, "--bp", "secret");

        AssertHoldsTheImage(workspace);
        // Without --alic the image stays a folder and no zip is made.
        Assert.False(File.Exists(Path.Combine(workspace.Output, "USB1-Advanced-Logical.zip")));
    }

    [Fact]
    public void AdvancedLogicalImage_Compressed_ThroughInternalBackupCode_ZipsTheImage()
    {
        using Workspace workspace = WithDevice();

        workspace.Run("--alic", "--ibc", "-u", "USB1", "-o", workspace.Output, "--bp", "secret");

        AssertHoldsTheImage(workspace);
        string image = Path.Combine(workspace.Output, "USB1-Advanced-Logical");
        using ZipArchive zip = ZipFile.OpenRead(Path.Combine(workspace.Output, "USB1-Advanced-Logical.zip"));
        // Zip entries with an empty Name are folder entries and are dropped, and the rest are
        // sorted ordinally so that the order the zip stores them in does not matter.
        Assert.Equal(Workspace.FilesUnder(image), zip.Entries.Where(x => x.Name != "").Select(x => x.FullName).Order(StringComparer.Ordinal));
    }

    [Fact]
    public void AdvancedLogicalImage_WithoutPassword_GivesThePasswordError()
    {
        using Workspace workspace = WithDevice();

        var (_, output) = workspace.Run("--ali", "-u", "USB1", "-o", workspace.Output);

        Assert.Contains("Cannot create advanced logical image, no backup password was specified", output);
        Assert.False(Directory.Exists(Path.Combine(workspace.Output, "USB1-Advanced-Logical")));
    }
}

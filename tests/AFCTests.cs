/*
 * Runs the program with --afc against a stub device folder and checks the copied AFC tree and its
 * JSON report. The first test checks the file contents, the file times and the folder times in the
 * copy, then the nesting, paths, types, sizes and times in the report. The other two tests cover
 * an AFC folder with no entries and a UDID that matches no device.
 */
using Newtonsoft.Json.Linq;

namespace Tests;

public class AFCTests
{
    /// <summary>
    /// Each file gets Taken plus i days and each folder gets Taken plus i+1 hours, so every item
    /// has its own time and a copy that loses or swaps times fails.
    /// </summary>
    static readonly DateTime Taken = new DateTime(2024, 5, 6, 7, 8, 9);

    [Fact]
    public void AFC_CopiesTheFilesWithTheirTimes_AndWritesTheReport()
    {
        using Workspace workspace = new Workspace();
        string afc = Path.Combine(workspace.AddDevice("USB1"), "AFC");
        string[] files = { "DCIM/100APPLE/IMG_0001.JPG", "DCIM/100APPLE/IMG_0002.JPG", "Downloads/a.txt" };
        for (int i = 0; i < files.Length; i++)
        {
            string path = Path.Combine(afc, files[i]);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Each file is 10 characters longer than the one before it, so the Size check on
            // IMG_0002.JPG proves that the size came from that file.
            File.WriteAllText(path, $"file {i} " + new string('z', i * 10));
            File.SetLastWriteTime(path, Taken.AddDays(i));
        }
        // Folder times are set only after all files are written, because writing a file into a
        // folder changes that folder's write time and would undo an earlier setting.
        string[] folders = { "DCIM", "DCIM/100APPLE", "Downloads" };
        for (int i = 0; i < folders.Length; i++)
            Directory.SetLastWriteTime(Path.Combine(afc, folders[i]), Taken.AddHours(i + 1));

        workspace.Run("--afc", "-u", "USB1", "-o", workspace.Output);

        // The copy lands under "<output>/<UDID>-AFC", the AFCoutputFilePrefix that the stub builds
        // from the device's serial number.
        string copy = Path.Combine(workspace.Output, "USB1-AFC");
        foreach (string file in files)
        {
            Assert.Equal(File.ReadAllText(Path.Combine(afc, file)), File.ReadAllText(Path.Combine(copy, file)));
            Assert.Equal(File.GetLastWriteTime(Path.Combine(afc, file)), File.GetLastWriteTime(Path.Combine(copy, file)));
        }
        foreach (string folder in folders)
            Assert.Equal(Directory.GetLastWriteTime(Path.Combine(afc, folder)), Directory.GetLastWriteTime(Path.Combine(copy, folder)));

        JArray report = JArray.Parse(workspace.OutputFile("USB1-AFC-report.json"));
        // Top-level report paths carry a leading slash, while child entries give only their own
        // name, such as "100APPLE".
        Assert.Equal(new[] { "/DCIM", "/Downloads" }, report.Select(x => (string?)x["Path"]));
        Assert.Equal("Directory", (string?)report[0]["Type"]);
        Assert.Equal(Taken.AddHours(1).ToString(), (string?)report[0]["Modified"]);
        // Only the presence of Created is checked, because the file system sets creation times
        // when the test writes the files.
        Assert.NotNull(report[0]["Created"]);
        JToken apple = report[0]["Children"]!.Single();
        Assert.Equal("100APPLE", (string?)apple["Path"]);
        Assert.Equal(new[] { "IMG_0001.JPG", "IMG_0002.JPG" }, apple["Children"]!.Select(x => (string?)x["Path"]));
        JToken picture = apple["Children"]![1]!;
        Assert.Equal("File", (string?)picture["Type"]);
        Assert.Equal(new FileInfo(Path.Combine(afc, files[1])).Length, (long)picture["Size"]!);
        Assert.Equal(Taken.AddDays(1).ToString(), (string?)picture["Modified"]);
        // Folder entries carry no Size key.
        Assert.Null(report[1]["Size"]);
        Assert.Equal("a.txt", (string?)report[1]["Children"]![0]!["Path"]);
    }

    [Fact]
    public void AFC_WithNoEntries_IsReported_AndTheReportIsEmpty()
    {
        using Workspace workspace = new Workspace();
        Directory.CreateDirectory(Path.Combine(workspace.AddDevice("USB1"), "AFC"));

        var (_, output) = workspace.Run("--afc", "-u", "USB1", "-o", workspace.Output);

        // An AFC folder that exists but is empty makes TryBrowseAFC return false, yet an empty
        // report array is still written.
        Assert.Contains("no entries were available", output);
        Assert.Empty(JArray.Parse(workspace.OutputFile("USB1-AFC-report.json")));
    }

    [Fact]
    public void AFC_OfAnUnknownDevice_IsReported()
    {
        using Workspace workspace = new Workspace();
        workspace.AddDevice("USB1");

        var (_, output) = workspace.Run("--afc", "-u", "MISSING", "-o", workspace.Output);

        Assert.Contains("the target device 'MISSING' was not available", output);
        // No report file is written when the device is unknown.
        Assert.False(File.Exists(Path.Combine(workspace.Output, "MISSING-AFC-report.json")));
    }
}

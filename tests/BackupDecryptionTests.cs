/*
 * Holds three groups of tests. The first checks the RFC 3394 key unwrap against its published
 * vector and against a wrong key. The second runs the filter by category with a
 * CategoriesFilter.txt written beside the program, then restored. The third extracts application
 * documents from a backup that is whole, cut short or absent. Each backup is placed under the
 * output folder in a folder named by the UDID.
 */
using System.IO.Compression;
using LibMobileDeviceInterop;

namespace Tests;

public class DecryptionHelperTests
{
    // RFC 3394, 4.6: 256 bits of key data wrapped with a 256-bit key.
    static readonly byte[] Kek = Convert.FromHexString("000102030405060708090A0B0C0D0E0F101112131415161718191A1B1C1D1E1F");
    /// <summary>
    /// The wrapped value is 40 bytes, 8 more than the 32 bytes of key data it holds, as key wrap
    /// adds one 8-byte integrity block.
    /// </summary>
    static readonly byte[] Wrapped = Convert.FromHexString("28C9F404C4B810F4CBCCB35CFB87F8263F5786E2D80ED326CBC7F0E71A99F43BFB988B9B7A02DD21");

    [Fact]
    public void KeyUnwrap_GivesTheRfcKeyData()
    {
        Assert.True(DecryptionHelper.TryAESKeyUnwrapRFC3394(Wrapped, Kek, out byte[] key));
        Assert.Equal("00112233445566778899AABBCCDDEEFF000102030405060708090A0B0C0D0E0F", Convert.ToHexString(key));
    }

    [Fact]
    public void KeyUnwrap_RefusesAWrongKey()
    {
        // The reversed KEK is another 32-byte key, so the integrity check of the unwrap fails and
        // the key comes back null.
        byte[] wrongKek = Kek.Reverse().ToArray();

        Assert.False(DecryptionHelper.TryAESKeyUnwrapRFC3394(Wrapped, wrongKek, out byte[] key));
        Assert.Null(key);
    }
}

/// <summary>Runs one at a time: each test writes the CategoriesFilter.txt beside the program.</summary>
public class FilterByCategoryTests : IDisposable
{
    static readonly string CategoriesPath = Path.Combine(AppContext.BaseDirectory, "CategoriesFilter.txt");
    /// <summary>
    /// The shipped file's text and time are captured before the constructor overwrites them, so
    /// that Dispose can restore both.
    /// </summary>
    readonly string _shippedCategories = File.ReadAllText(CategoriesPath);
    readonly DateTime _shippedTime = File.GetLastWriteTime(CategoriesPath);
    readonly Workspace _workspace = new Workspace();

    public FilterByCategoryTests()
    {
        // Two known categories and one unknown category: the unknown one must be reported without
        // stopping the other two from being filtered.
        File.WriteAllText(CategoriesPath, "sms_mms\nwhatsapp\nno_such_category\n");
        // The backup goes straight under Output/USB1 rather than under a device folder, because
        // these commands read an existing backup from the output folder.
        EncryptedBackup.Sample().Write(Path.Combine(_workspace.Output, "USB1"), "secret");
    }

    public void Dispose()
    {
        File.WriteAllText(CategoriesPath, _shippedCategories);
        File.SetLastWriteTime(CategoriesPath, _shippedTime);
        _workspace.Dispose();
    }

    [Fact]
    public void Filter_DecryptsTheFilesOfTheChosenCategories()
    {
        var (_, output) = _workspace.Run("--fbc", "-u", "USB1", "-o", _workspace.Output, "--bp", "secret", "--cfb");

        Assert.Contains("Cannot build required domains for filter category 'no_such_category'", output);
        string filtered = Path.Combine(_workspace.Output, "USB1_filtered");
        string[] expected =
        {
            "private/var/mobile/Containers/Data/Application/net.whatsapp.WhatsApp/Documents/chat.txt",
            "private/var/mobile/Containers/Shared/AppGroup/group.net.whatsapp.WhatsApp.shared/Library/Documents/shared.txt",
            "private/var/mobile/Library/SMS/sms.db",
        };
        // The notes app's document is left out because it belongs to neither chosen category.
        Assert.Equal(expected, Workspace.FilesUnder(filtered));
        Assert.Equal("messages", File.ReadAllText(Path.Combine(filtered, expected[2])));
        Assert.Equal("chat", File.ReadAllText(Path.Combine(filtered, expected[0])));

        using ZipArchive zip = ZipFile.OpenRead(Path.Combine(_workspace.Output, "USB1_filtered.zip"));
        // Only entries with a length above zero are kept, which drops folder entries, and
        // backslashes are turned into slashes so the names compare the same on each platform.
        Assert.Equal(expected, zip.Entries.Where(x => x.Length > 0).Select(x => x.FullName.Replace('\\', '/')).OrderBy(x => x, StringComparer.Ordinal));
    }

    [Fact]
    public void Filter_WithAWrongPassword_CannotDecrypt()
    {
        var (_, output) = _workspace.Run("--fbc", "-u", "USB1", "-o", _workspace.Output, "--bp", "guess");

        Assert.Contains("could not be decrypted using the provided password", output);
        // A wrong password decrypts nothing, so no files appear in the filtered folder.
        Assert.Empty(Workspace.FilesUnder(Path.Combine(_workspace.Output, "USB1_filtered")));
    }

    [Fact]
    public void Filter_WithoutPassword_GivesThePasswordError()
    {
        var (_, output) = _workspace.Run("--fbc", "-u", "USB1", "-o", _workspace.Output);

        Assert.Contains("backup password was not provided", output);
        Assert.False(Directory.Exists(Path.Combine(_workspace.Output, "USB1_filtered")));
    }
}

public class ApplicationDocumentsTests
{
    [Fact]
    public void ApplicationDocuments_DecryptsEachApplicationsDocuments()
    {
        using Workspace workspace = new Workspace();
        EncryptedBackup.Sample().Write(Path.Combine(workspace.Output, "USB1"), "secret");

        workspace.Run("--ad", "-u", "USB1", "-o", workspace.Output, "--bp", "secret");

        string documents = Path.Combine(workspace.Output, "USB1-Application-Documents");
        string[] expected =
        {
            "com.example.notes/Documents/note.txt",
            "net.whatsapp.WhatsApp.shared/Library/Documents/shared.txt",
            "net.whatsapp.WhatsApp/Documents/chat.txt",
        };
        // Documents are grouped by the app's identifier. The shared container
        // "group.net.whatsapp.WhatsApp.shared" loses its "group." prefix. In ordinal order,
        // "net.whatsapp.WhatsApp.shared" sorts before "net.whatsapp.WhatsApp/Documents" because
        // '.' comes before '/'.
        Assert.Equal(expected, Workspace.FilesUnder(documents));
        Assert.Equal("shared", File.ReadAllText(Path.Combine(documents, expected[1])));
    }

    [Fact]
    public void ApplicationDocuments_FromAManifestCutShort_IsReported()
    {
        using Workspace workspace = new Workspace();
        // A manifestLength of 4096 cuts Manifest.db short, so the query on it fails and the error
        // is reported.
        EncryptedBackup.Sample().Write(Path.Combine(workspace.Output, "USB1"), "secret", manifestLength: 4096);

        var (_, output) = workspace.Run("--ad", "-u", "USB1", "-o", workspace.Output, "--bp", "secret");

        Assert.Contains("Failed to extract application documents - Failed to query", output);
    }

    [Fact]
    public void ApplicationDocuments_WithoutBackup_IsReported()
    {
        using Workspace workspace = new Workspace();

        // No backup is written at all, so the program cannot find one at the path it expects.
        var (_, output) = workspace.Run("--ad", "-u", "USB1", "-o", workspace.Output, "--bp", "secret");

        Assert.Contains("was not available at the expected path", output);
    }
}

/*
 * Builds an encrypted backup folder for tests. Entries gathered by AddDirectory and AddFile
 * become, in Write, a Manifest.plist, an encrypted Manifest.db and one encrypted file per file
 * entry. Write derives a key from the password and wraps the instance's class key with it inside
 * the key bag. It then wraps the manifest key and each file's key with the class key, and puts
 * each wrapped file key in a keyed archive on that file's row. The class and manifest keys stay
 * fixed for the instance, while the salts and file keys are new on every Write.
 */
using System.Buffers.Binary;
using System.Data.SQLite;
using System.Security.Cryptography;
using System.Text;
using Claunia.PropertyList;

namespace Tests;

/// <summary>
/// Writes an encrypted backup as a device's backup tool lays it out: Manifest.plist with the key
/// bag and the wrapped manifest key, Manifest.db under the manifest key, and each file under a key
/// of its own, wrapped in the file's keyed-archive blob in the Files table.
/// </summary>
sealed class EncryptedBackup
{
    const int ProtectionClass = 3;
    /// <summary>
    /// The class key is stored only in wrapped form, so reading any file means deriving the
    /// password key first.
    /// </summary>
    readonly byte[] _classKey = RandomNumberGenerator.GetBytes(32);
    readonly byte[] _manifestKey = RandomNumberGenerator.GetBytes(32);
    /// <summary>
    /// A null Contents marks a directory row, which gets no file, no key and a NULL blob.
    /// </summary>
    readonly List<(string Domain, string RelativePath, string? Contents)> _entries = new();

    /// <summary>A directory row; add it before the files under it.</summary>
    public EncryptedBackup AddDirectory(string domain, string relativePath)
    {
        _entries.Add((domain, relativePath, null));
        return this;
    }

    public EncryptedBackup AddFile(string domain, string relativePath, string contents)
    {
        _entries.Add((domain, relativePath, contents));
        return this;
    }

    /// <summary>Files of several domains, with directory rows before their files.</summary>
    public static EncryptedBackup Sample() => new EncryptedBackup()
        .AddDirectory("HomeDomain", "Library/SMS").AddFile("HomeDomain", "Library/SMS/sms.db", "messages")
        .AddDirectory("HomeDomain", "Library/Preferences").AddFile("HomeDomain", "Library/Preferences/prefs.plist", "preferences")
        .AddDirectory("AppDomain-net.whatsapp.WhatsApp", "Documents").AddFile("AppDomain-net.whatsapp.WhatsApp", "Documents/chat.txt", "chat")
        .AddDirectory("AppDomain-com.example.notes", "Documents").AddFile("AppDomain-com.example.notes", "Documents/note.txt", "note")
        .AddDirectory("AppDomain-com.example.notes", "Library/Caches").AddFile("AppDomain-com.example.notes", "Library/Caches/cache.bin", "cache")
        .AddDirectory("AppDomainGroup-group.net.whatsapp.WhatsApp.shared", "Library/Documents")
        .AddFile("AppDomainGroup-group.net.whatsapp.WhatsApp.shared", "Library/Documents/shared.txt", "shared")
        .AddDirectory("CameraRollDomain", "Media/DCIM").AddFile("CameraRollDomain", "Media/DCIM/IMG_0001.JPG", "picture");

    /// <summary>
    /// Returns the SHA-1 of "domain-relativePath" as 40 lowercase hex characters; Write stores the
    /// file under a folder named by its first two characters.
    /// </summary>
    public static string FileID(string domain, string relativePath) =>
        Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes($"{domain}-{relativePath}"))).ToLowerInvariant();

    /// <summary>A manifestLength cuts Manifest.db short, as a copy that stopped part way leaves it.</summary>
    public void Write(string folder, string password, int manifestLength = int.MaxValue)
    {
        Directory.CreateDirectory(folder);
        byte[] salt = RandomNumberGenerator.GetBytes(20), doubleProtectionSalt = RandomNumberGenerator.GetBytes(20);
        // This is two PBKDF2 passes: SHA-256 over the password with the DPSL salt for 3 rounds,
        // then SHA-1 over that result with the SALT salt for 2 rounds, matching the DPIC and ITER
        // values written below.
        byte[] passwordKey = Rfc2898DeriveBytes.Pbkdf2(
            Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), doubleProtectionSalt, 3, HashAlgorithmName.SHA256, 32),
            salt, 2, HashAlgorithmName.SHA1, 32);

        // Each tag is four ASCII letters, a 4-byte big-endian length and the data; ITER, for
        // example, takes 4 + 4 + 4 = 12 bytes, and WPKY holds the 40-byte wrapped class key.
        byte[] keyBag = Concat(
            Tag("SALT", salt), Tag("ITER", BigEndian(2)), Tag("DPSL", doubleProtectionSalt), Tag("DPIC", BigEndian(3)),
            Tag("UUID", RandomNumberGenerator.GetBytes(16)), Tag("CLAS", BigEndian(ProtectionClass)), Tag("WRAP", BigEndian(2)),
            Tag("KTYP", BigEndian(0)), Tag("WPKY", Wrap(passwordKey, _classKey)));
        // ManifestKey is the protection class as 4 little-endian bytes followed by the 40-byte
        // wrapped manifest key, 44 bytes in all.
        NSDictionary manifest = new NSDictionary
        {
            { "BackupKeyBag", new NSData(keyBag) },
            { "ManifestKey", new NSData(Concat(LittleEndian(ProtectionClass), Wrap(_classKey, _manifestKey))) },
            { "IsEncrypted", true },
        };
        PropertyListParser.SaveAsXml(manifest, new FileInfo(Path.Combine(folder, "Manifest.plist")));

        string database = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.db");
        // Pooling=False means disposing the connection releases the temporary database before it
        // is read and deleted below.
        using (SQLiteConnection connection = new SQLiteConnection($"Data Source={database};Pooling=False"))
        {
            connection.Open();
            new SQLiteCommand("CREATE TABLE Files (fileID TEXT PRIMARY KEY, domain TEXT, relativePath TEXT, flags INTEGER, file BLOB)", connection).ExecuteNonQuery();

            foreach (var (domain, relativePath, contents) in _entries)
            {
                string fileID = FileID(domain, relativePath);
                object blob = DBNull.Value;

                if (contents != null)
                {
                    byte[] fileKey = RandomNumberGenerator.GetBytes(32);
                    string path = Path.Combine(folder, fileID.Substring(0, 2), fileID);
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    File.WriteAllBytes(path, Encrypt(fileKey, Encoding.UTF8.GetBytes(contents)));
                    // The blob uses the same 44-byte layout as ManifestKey, but wraps this file's
                    // own key.
                    blob = Archive(relativePath, Concat(LittleEndian(ProtectionClass), Wrap(_classKey, fileKey)));
                }

                SQLiteCommand insert = new SQLiteCommand("INSERT INTO Files VALUES (@fileID, @domain, @relativePath, @flags, @file)", connection);
                insert.Parameters.AddWithValue("@fileID", fileID);
                insert.Parameters.AddWithValue("@domain", domain);
                insert.Parameters.AddWithValue("@relativePath", relativePath);
                insert.Parameters.AddWithValue("@flags", contents == null ? 2 : 1);
                insert.Parameters.AddWithValue("@file", blob);
                insert.ExecuteNonQuery();
            }
        }

        // Take cuts the plaintext database before it is encrypted, so a short manifestLength gives
        // a Manifest.db that decrypts to a truncated SQLite file; the default int.MaxValue keeps
        // it whole.
        File.WriteAllBytes(Path.Combine(folder, "Manifest.db"), Encrypt(_manifestKey, File.ReadAllBytes(database).Take(manifestLength).ToArray()));
        File.Delete(database);
    }

    /// <summary>The keyed archive: $objects[1] holds ProtectionClass and EncryptionKey, a UID of the key's NS.data.</summary>
    static byte[] Archive(string relativePath, byte[] wrappedKey)
    {
        NSDictionary properties = new NSDictionary
        {
            { "RelativePath", relativePath }, { "ProtectionClass", ProtectionClass }, { "EncryptionKey", new UID(2UL) },
        };
        NSDictionary root = new NSDictionary
        {
            { "$archiver", "NSKeyedArchiver" },
            { "$top", new NSDictionary { { "root", new UID(1UL) } } },
            { "$objects", new NSArray(new NSString("$null"), properties, new NSDictionary { { "NS.data", new NSData(wrappedKey) } }) },
        };
        return BinaryPropertyListWriter.WriteToArray(root);
    }

    static byte[] Encrypt(byte[] key, byte[] data)
    {
        using Aes aes = Aes.Create();
        aes.Key = key;
        // Uses CBC with a 16-byte zero IV and PKCS7 padding, so the 8-byte "messages" becomes one
        // 16-byte block, and a 16-byte input gains a full block of padding.
        return aes.EncryptCbc(data, new byte[16], PaddingMode.PKCS7);
    }

    /// <summary>RFC 3394 AES key wrap.</summary>
    public static byte[] Wrap(byte[] kek, byte[] key)
    {
        using Aes aes = Aes.Create();
        aes.Key = kek;
        byte[] a = Convert.FromHexString("A6A6A6A6A6A6A6A6");
        List<byte[]> r = key.Chunk(8).ToList();

        // Makes six passes over every 8-byte block; for a 32-byte key there are four blocks, so
        // the counter r.Count * j + i runs from 1 to 24 and is XORed into the big-endian value of
        // the first half.
        for (int j = 0; j <= 5; j++)
            for (int i = 1; i <= r.Count; i++)
            {
                byte[] b = aes.EncryptEcb(Concat(a, r[i - 1]), PaddingMode.None);
                a = BitConverter.GetBytes(BinaryPrimitives.ReadUInt64BigEndian(b) ^ (ulong)(r.Count * j + i));
                // BitConverter uses the machine's byte order; reversing the bytes makes A
                // big-endian on a little-endian machine.
                Array.Reverse(a);
                r[i - 1] = b[8..];
            }

        // The result is the final A followed by the blocks, 8 + 32 = 40 bytes for a 32-byte key.
        return Concat(r.Prepend(a).ToArray());
    }

    static byte[] Tag(string tag, byte[] data) => Concat(Encoding.ASCII.GetBytes(tag), BigEndian(data.Length), data);

    static byte[] BigEndian(int value)
    {
        byte[] bytes = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(bytes, value);
        return bytes;
    }

    static byte[] LittleEndian(int value) => BitConverter.GetBytes(value);

    static byte[] Concat(params byte[][] parts) => parts.SelectMany(x => x).ToArray();
}

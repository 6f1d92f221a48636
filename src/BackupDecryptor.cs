/*
 * Decrypts an encrypted iOS backup from its password and the keybag stored in Manifest.plist.
 * TryDecryptManifest must succeed first. It parses the keybag into the public fields and
 * ClassKeyDict, derives DecryptionKey from the password in two PBKDF2 stages, unwraps each class
 * key with it, and then decrypts Manifest.db into OutputRootPath. TryDecryptFile then depends on
 * those unwrapped class keys. It takes the per-file wrapped key from a file's manifest blob,
 * unwraps it with the key of the file's protection class, and AES-CBC decrypts the file.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Claunia.PropertyList;
using MobileConnector;


namespace LibMobileDeviceInterop
{
	/// <summary>
	/// Handles support for encrypted iOS backups using previously obtained sets of keys
	/// </summary>
	internal class BackupDecryptor
	{
		/*-------------------------------------- Class Members --------------------------*/
		public class ClassKey
		{
			/// <summary>
			/// Protection class number taken from a CLAS tag, and also the key of this entry in
			/// ClassKeyDict.
			/// </summary>
			public int ID { get; set; }
			/// <summary>
			/// Set from the WRAP tag that follows this entry's CLAS tag. TryUnwrapKeys leaves
			/// entries with a value of zero or less wrapped.
			/// </summary>
			public int Wrap { get; set; }
			public int KeyType { get; set; }
			/// <summary>
			/// Raw RFC 3394 wrapped bytes from the WPKY tag.
			/// </summary>
			public byte[] WrappedKey { get; set; }
			/// <summary>
			/// Filled only by a successful unwrap in TryUnwrapKeys. When it stays null, any later
			/// unwrap that uses it as the key fails, because the unwrap helper rejects a null key.
			/// </summary>
			public byte[] UnwrappedKey { get; set; }
			public override string ToString()
			{
				return $"ID: {ID} => " +
					$"Wrap: {Wrap.ToHex()} => " +
					$"KeyType: {KeyType.ToHex()} => " +
					$"WrappedKey: {WrappedKey.ToHex()} => " +
					$"UnwrappedKey: {UnwrappedKey.ToHex()}";
			}

			public ClassKey() { }
		}


		/*-------------------------------------- Private --------------------------*/
		private SimpleLogger _logger;
		public string DataRootPath;
		public string OutputRootPath;
		public string Password;
		public byte[] UUID;
		public byte[] Salt;
		public byte[] DoubleProtectionSalt;
		public byte[] DecryptionKey;
		/// <summary>
		/// Stays -1 unless the keybag supplies ITER or DPIC. Rfc2898DeriveBytes rejects a
		/// non-positive count, so derivation then throws inside the helper and returns false.
		/// </summary>
		public int PBKDFIterations = -1;
		public int DoubleProtectionIterationCount = -1;
		/// <summary>
		/// WRAP, KTYP and WPKY values are attached to the most recently added entry through
		/// Values.Last(). A repeated CLAS number makes Add throw, and the parser catches and logs
		/// that exception.
		/// </summary>
		public Dictionary<int, ClassKey> ClassKeyDict { get; set; } = new Dictionary<int, ClassKey>();


		/*-------------------------------------- Constructor --------------------------*/
		public BackupDecryptor(string dataRootPath, string outputRootPath, string password, SimpleLogger logger)
		{
			DataRootPath = dataRootPath;
			OutputRootPath = outputRootPath;
			Password = password;
			_logger = logger;
		}


		/*-------------------------------------- Public --------------------------*/
		public bool TryDecryptManifest(out string decryptedPath)
		{
			// Stays null on any failure before the Manifest.db step. From that step on, it first
			// holds the encrypted Manifest.db path.
			decryptedPath = null;

			/// Parse out the required keys
			if (!TryParseKeybag())
			{
				return _logger.LogError("Failed to parse required KeyBag data");
			}

			/// Derive the master key
			byte[] masterKey;
			// The password's UTF-8 bytes go through PBKDF2-HMAC-SHA256 with DPSL and DPIC to give
			// 32 bytes. Those bytes then act as the password for PBKDF2-HMAC-SHA1 with SALT and
			// ITER. An empty password becomes an empty byte array, not an error.
			if (!DecryptionHelper.TryDeriveKeyPBKDF2_SHA256(Password.GetBytes(), DoubleProtectionSalt, DoubleProtectionIterationCount, 32, out masterKey))
			{
				return false;
			}

			// The result is written straight into the DecryptionKey field, which TryUnwrapKeys
			// reads next.
			if (!DecryptionHelper.TryDeriveKey_PBKDF2_SHA1(masterKey, Salt, PBKDFIterations, 32, out DecryptionKey))
			{
				return false;
			}

			/// Further derive the protected keys
			if (!TryUnwrapKeys())
			{
				return false;
			}

			/// Decrypt the manifest DB to allow decryption of underlying data
			if (!TryDecryptManifestDB(out decryptedPath))
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Needs the class keys that TryDecryptManifest unwrapped. Every failure returns false, and
		/// only a missing blob or a thrown exception is logged.
		/// </summary>
		public bool TryDecryptFile(string encryptedPath, string decryptedPath, byte[] manifestFileBlob)
		{
			try
			{
				if (manifestFileBlob == null || !manifestFileBlob.Any())
				{
					return _logger.LogError($"Failed to decrypt '{encryptedPath}' to '{decryptedPath}' - no manifest blob was provided");
				}
				if (!File.Exists(encryptedPath))
				{
					return false;
				}
				// The blob is a keyed-archive plist. Element 1 of "$objects" is the file record,
				// and its EncryptionKey value refers by UID to another element of the same array.
				var manifestDict = Claunia.PropertyList.PropertyListParser.Parse(manifestFileBlob) as NSDictionary;
				if (manifestDict == null)
				{
					return false;
				}
				/// Parse the plist into an NSDictionary
				NSArray fileDataArray = null;
				if (!manifestDict.TryGetValue("$objects", ref fileDataArray))
				{
					return false;
				}
				// Replaces manifestDict with the file record, so every later lookup reads that
				// record.
				if (!fileDataArray.TryGetElementAtIndex(1, ref manifestDict))
				{
					return false;
				}
				NSObject protectionClass;
				if (!manifestDict.TryGetValue("ProtectionClass", out protectionClass))
				{
					return false;
				}
				/// Fetch the unwrapped class key with a match to this file's protection class
				ClassKey foundClassKey;
				if (!this.ClassKeyDict.TryGetValue((int)(protectionClass as NSNumber), out foundClassKey))
				{
					return false;
				}
				NSObject encryptionKeyIndex;
				if (!manifestDict.TryGetValue("EncryptionKey", out encryptionKeyIndex))
				{
					return false;
				}
				// The UID object's text, with any "(UID)" marker removed and trimmed, must parse
				// to a non-negative index into $objects. For example, "7(UID)" gives index 7, and
				// text that does not parse gives -1 and ends the method.
				var encryptionKeyDictIndex = Int32.TryParse(encryptionKeyIndex.ToString().Replace("(UID)", "").Trim(), out var index) ? index : -1;
				if (encryptionKeyDictIndex < 0)
				{
					return false;
				}
				/// Get the nested 'EncryptionKey' data
				NSDictionary encryptionKeyData = null;
				if (!fileDataArray.TryGetElementAtIndex(encryptionKeyDictIndex, ref encryptionKeyData))
				{
					return false;
				}
				NSObject encryptionKeyObject;
				if (!encryptionKeyData.TryGetValue("NS.data", out encryptionKeyObject))
				{
					return false;
				}
				/// The first 4 bytes of the 'EncryptionKey' data is the length, which we can disregard
				/// Unwrap the key for this file specifically
				byte[] unwrappedFileKey;
				// After the 4-byte prefix is dropped, the remainder is unwrapped with the class
				// key. Unwrapping returns 8 bytes fewer than its input, so a 44-byte NS.data
				// yields 40 wrapped bytes and a 32-byte file key.
				if (!DecryptionHelper.TryAESKeyUnwrapRFC3394((encryptionKeyObject as NSData).Bytes.Skip(4).ToArray(), foundClassKey.UnwrappedKey, out unwrappedFileKey))
				{
					return false;
				}
				byte[] decryptedBytes;
				string cryptError;
				// An all-zero 16-byte IV is passed explicitly, which stops the helper from
				// generating a random IV.
				if (!DecryptionHelper.TryDecryptAES_CBC_PKCS7(unwrappedFileKey, File.OpenRead(encryptedPath), out decryptedBytes, out cryptError, new byte[16]))
				{
					return false;
				}
				if (File.Exists(decryptedPath))
				{
					File.Delete(decryptedPath);
				}
				/// Process the decrypted data as usual
				_logger.LogInfo($"Copying '{encryptedPath}' to '{decryptedPath}'");
				File.WriteAllBytes(decryptedPath, decryptedBytes);
				return true;
			}
			catch (Exception e)
			{
				// Exceptions from parsing, casting or file IO all end here as a logged failure.
				return _logger.LogError($"Failed to decrypt '{encryptedPath}' to '{decryptedPath}' - {e.Message}");
			}
		}


		/*-------------------------------------- Private --------------------------*/
		private bool TryParseKeybag()
		{
			// The keybag is a run of records, each with a 4-byte text tag, a 4-byte big-endian
			// length and then the value. For example, an ITER record is "ITER", then length 4,
			// then a 4-byte big-endian iteration count.
			try
			{
				/// Find path for Manifest.plist
				var manifestDotPlistPath = Path.Combine(DataRootPath, "Manifest.plist");
				if (!File.Exists(manifestDotPlistPath))
				{
					_logger.LogError($"Cannot parse keybag data, as the required file 'manifest.plist' was not available at the expected path '{manifestDotPlistPath}'");
				}
				NSDictionary dict;
				dict = Claunia.PropertyList.PropertyListParser.Parse(manifestDotPlistPath) as NSDictionary;
				if (dict == null)
				{
					return _logger.LogError($"Failed to acquire NSDictionary from '{manifestDotPlistPath}'");
				}
				/// Extract the RawKeyData
				NSData rawKeyData = null;
				if (!dict.TryGetValue<NSData>("BackupKeyBag", ref rawKeyData))
				{
					return _logger.LogError("Failed to locate BackupKeyBag data");
				}
				using (BinaryReader reader = new BinaryReader(new MemoryStream(rawKeyData.Bytes)))
				{
					// Continues only while a full 8-byte tag-and-length header is left.
					while (reader.CanRead(8))
					{
						string element;
						// Tag text has NUL bytes removed, so it is compared without padding.
						if (!reader.TryReadUTF8String(4, out element)) { return false; }
						uint elementLength;
						if (!reader.TryReadBE<uint>(out elementLength)) { return false; }
						ClassKey key;
						switch (element)
						{
							case "UUID":
								if (!reader.TryReadBytes((int)elementLength, out UUID)) { return false; }
								break;
							case "ITER":
								// ITER, DPIC, CLAS, KTYP and WRAP (after a CLAS) are each read as
								// one 4-byte big-endian value, without using elementLength.
								if (!reader.TryReadBE<Int32>(out PBKDFIterations)) { return false; }
								break;
							case "DPIC":
								if (!reader.TryReadBE<Int32>(out DoubleProtectionIterationCount)) { return false; }
								break;
							case "SALT":
								if (!reader.TryReadBytes((int)elementLength, out Salt)) { return false; }
								break;
							case "DPSL":
								if (!reader.TryReadBytes((int)elementLength, out DoubleProtectionSalt)) { return false; }
								break;
							case "CLAS":
								// Each CLAS tag begins a new class key. The WRAP, KTYP and WPKY
								// tags after it fill in that key until the next CLAS.
								if (!reader.TryReadBE<uint>(out var newClassValue)) { return false; }
								key = new ClassKey() { ID = (int)newClassValue };
								this.ClassKeyDict.Add((int)newClassValue, key);
								break;
							case "WRAP":
								// A WRAP tag seen before any CLAS belongs to the keybag header,
								// and its value is skipped by its stated length.
								if (!this.ClassKeyDict.Any())
								{
									if (!reader.TryReadBytes((int)elementLength, out var entropyBytes)) { return false; }
									break;
								}
								if (!reader.TryReadBE<uint>(out var wrapValue)) { return false; }
								// Values.Last() is the entry added by the latest CLAS. A KTYP or
								// WPKY that arrives before any CLAS makes Last() throw, and the
								// catch below handles it.
								this.ClassKeyDict.Values.Last().Wrap = (Int32)wrapValue;
								break;
							case "KTYP":
								if (!reader.TryReadBE<uint>(out var keyType)) { return false; }
								this.ClassKeyDict.Values.Last().KeyType = (Int32)keyType;
								break;
							case "WPKY":
								if (!reader.TryReadBytes((int)elementLength, out var wrappedKeyValue)) { return false; }
								this.ClassKeyDict.Values.Last().WrappedKey = wrappedKeyValue;
								break;
							default:
								// Unknown tags are skipped by their length, which keeps the reader
								// lined up on the next header.
								if (!reader.TryReadBytes((int)elementLength, out var val)) { return false; }
								break;
						}
					}
				}
			}
			catch (Exception e)
			{
				_logger.LogError($"An exception was thrown when attempting to parse keybag data - {e.Message}", true);
			}
			// Reached both when the loop ends and after a caught exception, so in both cases the
			// caller goes on to key derivation.
			return true;
		}

		/// <summary>
		/// Unwrap the keys found in the KeyBag
		/// </summary>
		private bool TryUnwrapKeys()
		{
			// Requires DecryptionKey from the PBKDF2 steps in TryDecryptManifest.
			if (DecryptionKey == null || !DecryptionKey.Any())
			{
				return false;
			}
			foreach (ClassKey key in ClassKeyDict.Values)
			{
				/// Skip any keys without a wrap type
				if (key.Wrap <= 0)
				{
					// Such keys keep a null UnwrappedKey, so any file or manifest key that needs
					// this class cannot be unwrapped later.
					continue;
				}
				if (key.WrappedKey == null || !key.WrappedKey.Any())
				{
					continue;
				}
				/// Unwrap the key
				byte[] unwrappedKey;
				// A single failure is not fatal, and the method still returns true when no key
				// unwraps at all. A wrong password then shows up later, when
				// TryGetManifestDBDecryptionKey cannot unwrap the manifest key.
				if (!DecryptionHelper.TryAESKeyUnwrapRFC3394(key.WrappedKey, DecryptionKey, out unwrappedKey))
				{
					///This is somewhat expected - depends on the keys etc. involved
					continue;
				}
				key.UnwrappedKey = unwrappedKey;
			}
			return true;
		}

		/// <summary>
		/// Parse Manifest.plist and attempt to decrypt Manifest.db
		/// </summary>
		private bool TryDecryptManifestDB(out string decryptedPath)
		{
			// Reads the encrypted Manifest.db from DataRootPath and writes the decrypted copy
			// under the same name in OutputRootPath.
			var manifestPath = Path.Combine(DataRootPath, "Manifest.db");
			// The out value starts as the encrypted path, and only a successful write replaces it
			// with the output path.
			decryptedPath = manifestPath;
			try
			{
				/// Find path for Manifest.db key in the manifest.plist
				byte[] manifestDecryptionKey;
				if (!TryGetManifestDBDecryptionKey(out manifestDecryptionKey))
				{
					return false;
				}
				if (!File.Exists(manifestPath))
				{
					return false;
				}
				_logger.LogInfo($"\nAttempting to decrypt Manifest.db at path '{manifestPath}'");
				/// Attempt to decrypt Manifest.db
				byte[] decryptedBytes;
				string cryptError;
				// Uses the same all-zero 16-byte IV as file decryption.
				if (!DecryptionHelper.TryDecryptAES_CBC_PKCS7(manifestDecryptionKey, File.OpenRead(manifestPath), out decryptedBytes, out cryptError, new byte[16]))
				{
					return false;
				}
				decryptedPath = Path.Combine(OutputRootPath, "Manifest.db");
				File.WriteAllBytes(decryptedPath, decryptedBytes);
				_logger.LogInfo($"\nManifest.db '{manifestPath}' decrypted successfully to '{decryptedPath}'");
				return true;
			}
			catch (Exception e)
			{
				return _logger.LogError($"An exception was thrown when attempting to decrypt 'Manifest.db' at the path '{manifestPath}' - {e.Message}");
			}
		}

		/// <summary>
		/// Handle retrieval and decryption of the initial key required to decrypt the Manifest.db file
		/// </summary>
		private bool TryGetManifestDBDecryptionKey(out byte[] decryptionKey)
		{
			/// Find path for Manifest.db key in the manifest.plist
			decryptionKey = null;
			// ManifestKey holds a 4-byte little-endian class ID, unlike the big-endian keybag
			// fields, followed by the wrapped key.
			try
			{
				/// Find path for Manifest.plist
				var manifestDotPlistPath = Path.Combine(DataRootPath, "Manifest.plist");
				if (!File.Exists(manifestDotPlistPath))
				{
					_logger.LogError($"Cannot parse keybag data, as the required file 'manifest.plist' was not available at the expected path '{manifestDotPlistPath}'");
				}
				var dict = Claunia.PropertyList.PropertyListParser.Parse(manifestDotPlistPath) as NSDictionary;
				if (dict == null)
				{
					return _logger.LogError($"Failed to acquire NSDictionary from '{manifestDotPlistPath}'");
				}
				/// Extract the ManifestKey
				NSData manifestKeyData = null;
				if (!dict.TryGetValue<NSData>("ManifestKey", ref manifestKeyData))
				{
					return _logger.LogError("Failed to locate ManifestKey data");
				}
				uint mKeyClassID;
				byte[] manifestKeyBytes;
				using (var reader = new BinaryReader(new MemoryStream(manifestKeyData.Bytes)))
				{
					if (!reader.TryReadLE<uint>(out mKeyClassID)) { return false; }
					manifestKeyBytes = reader.ReadRemaining();
					// Exactly 40 wrapped bytes are required, and unwrapping them yields a 32-byte
					// key for Manifest.db.
					if (manifestKeyBytes.Length != 40) { return false; }
				}
				ClassKey foundClassKey;
				// The class ID must match a keybag CLAS entry. That entry also needs a non-null
				// UnwrappedKey, or the unwrap below fails.
				if (!ClassKeyDict.TryGetValue((int)mKeyClassID, out foundClassKey))
				{
					return false;
				}
				/// Derive the final key by unwrapping the ManifestKey data
				if (!DecryptionHelper.TryAESKeyUnwrapRFC3394(manifestKeyBytes, foundClassKey.UnwrappedKey, out decryptionKey))
				{
					return false;
				}
				return true;
			}
			catch (Exception e)
			{
				return _logger.LogError($"Failed to obtain the manifest decryption key - {e.Message}");
			}
		}
	}
}

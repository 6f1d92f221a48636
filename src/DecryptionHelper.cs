using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.IO;
using MobileConnector;

namespace LibMobileDeviceInterop
{
	/// <summary>
	/// Every method reports failure through its return value rather than throwing.
	/// </summary>
	internal class DecryptionHelper
	{
		/// <summary>
		/// Method to derive key using the PBKDF2 wirh HMAC-SHA256 function
		/// </summary>
		public static bool TryDeriveKeyPBKDF2_SHA256(byte[] password, byte[] salt, int iterations, int desiredKeyLength, out byte[] key)
		{
			key = null;
			try
			{
				using (Rfc2898DeriveBytes deriveBytes = new Rfc2898DeriveBytes(password, salt, iterations, HashAlgorithmName.SHA256))
				{
					key = deriveBytes.GetBytes(desiredKeyLength);
					return true;
				}
			}
			catch { }
			return false;
		}

		/// <summary>
		/// Method to derive key using the PBKDF2 wirh HMAC-SHA1 function
		/// </summary>
		public static bool TryDeriveKey_PBKDF2_SHA1(byte[] password, byte[] salt, int iterations, int desiredKeyLength, out byte[] key)
		{
			key = null;
			try
			{
				using (Rfc2898DeriveBytes deriveBytes = new Rfc2898DeriveBytes(password, salt, iterations, HashAlgorithmName.SHA1))
				{
					key = deriveBytes.GetBytes(desiredKeyLength);
					return true;
				}
			}
			catch { }
			return false;
		}

		/// <summary>
		/// Unwrap a key that was wrapped with the AES key wrap algorithm (RFC 3394)
		/// </summary>
		public static bool TryAESKeyUnwrapRFC3394(byte[] wrappedKey, byte[] kek, out byte[] unwrappedKey)
		{
			unwrappedKey = null;
			/// Establish initial bounds
			if (wrappedKey == null || !wrappedKey.Any())
			{
				return false;
			}
			if (kek == null || !kek.Any())
			{
				return false;
			}
			try
			{
				/// length n similars to number of words in ptext
				var wordList = new List<byte[]>();
				using (BinaryReader reader = new BinaryReader(new MemoryStream(wrappedKey)))
				{
					// Each 8-byte word is reversed so that BitConverter, read on a little-endian
					// machine, treats it as the big-endian value the algorithm expects.
					for (var i = 0; i < wrappedKey.Length / 8; i++)
					{
						wordList.Add(reader.ReadBytes(8).Reverse().ToArray());
					}
				}
				// For a 40-byte input there are 5 words: word 0 is the integrity block A and n = 4
				// key words.
				var n = wordList.Count - 1; // skipping 1st index of initialization vector
				var A = wordList[0];
				var R = new List<byte[]>(wordList);
				R[0] = new byte[8]; // clear the initialization vector
				// Six rounds run in reverse, j from 5 down to 0 and i from n down to 1, undoing
				// the wrap steps in the opposite order; t for j = 5, i = 4 with n = 4 is 24.
				for (var j = 5; j >= 0; j--)
				{
					for (var i = n; i >= 1; i--)
					{
						var t = (ulong)(n * j + i);
						var tb = BitConverter.ToUInt64(A, 0) ^ t;
						var B = BitConverter.GetBytes(tb).Reverse().Concat(R[i].Reverse()).ToArray();
						byte[] decrypted;
						if (!TryDecryptAES_ECB_NoPadding(kek, B, out decrypted))
						{
							return false;
						}
						if (decrypted.Length != 16)
						{
							return false;
						}
						A = decrypted.Take(8).Reverse().ToArray();
						R[i] = decrypted.Skip(8).Reverse().ToArray();
					}
				}
				// A must equal the fixed RFC 3394 initial value after unwrapping, otherwise the
				// KEK or the data is wrong.
				if (!A.SequenceEqual("A6A6A6A6A6A6A6A6".HexStringToByteArray())) // RFC specifics to validate//
				{
					return false;
				}
				// Words are reversed again to restore their original byte order.
				unwrappedKey = R.Skip(1).SelectMany(x => x.Reverse()).ToArray();
				return true;
			}
			catch
			{
				// Bail out if we've reached this position
				return false;
			}
		}

		public static bool TryDecryptAES_ECB_NoPadding(byte[] key, byte[] encrypted, out byte[] decrypted)
		{
			/// Establish initial bounds
			decrypted = null;
			if (key == null || !key.Any())
			{
				return false;
			}
			if (encrypted == null || !encrypted.Any())
			{
				return false;
			}
			try
			{
				using (var aesCrypt = Aes.Create())
				{
					aesCrypt.Key = key;
					aesCrypt.Mode = CipherMode.ECB;
					aesCrypt.Padding = PaddingMode.None;

					using (var decrypter = aesCrypt.CreateDecryptor(aesCrypt.Key, null))
					{
						decrypted = decrypter.TransformFinalBlock(encrypted, 0, encrypted.Length);
						return true;
					}
				}
			}
			catch (Exception ex)
			{
				Debug.WriteLine(ex.Message);
				return false;
			}
		}

		/// <summary>
		/// Attempt to decrypt a stream of data using AES in the CBC cipher with PKCS7 padding mode
		/// </summary>
		public static bool TryDecryptAES_CBC_PKCS7(byte[] key, Stream stream, out byte[] decrypted, out string error, byte[] iv = null)
		{
			/// Establish initial bounds
			decrypted = null;
			error = null;
			if (key == null || key.Length == 0)
			{
				error = $"Failed to decrypt AES_CBC_PKCS7 data as the provided key was null or empty";
				return false;
			}
			if (stream == null || !stream.CanRead)
			{
				error = $"Failed to decrypt AES_CBC_PKCS7 data as the provided stream was null, or not readable";
				return false;
			}
			try
			{
				// Decryption always reads from the start of the stream, whatever position the
				// caller left.
				stream.Position = 0;
				using (var streamReader = new BinaryReader(stream))
				{
					using (var aesAlg = new AesManaged())
					{
						aesAlg.Key = key;
						aesAlg.Mode = CipherMode.CBC;
						aesAlg.Padding = PaddingMode.PKCS7;
						/// Only generate the initialization vector BLOB if we don't already have one
						if (iv == null)
						{
							// A freshly generated IV will not match the one used to encrypt, so in
							// that case the first block comes out wrong.
							aesAlg.GenerateIV();
						}
						else
						{
							aesAlg.IV = iv;
						}
						var decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);
						using (var msDecrypt = new MemoryStream())
						{
							using (var csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Write))
							{
								var encryptedBytes = streamReader.ReadAllBytes();
								csDecrypt.Write(encryptedBytes, 0, encryptedBytes.Length);
								csDecrypt.FlushFinalBlock();
								decrypted = msDecrypt.ToArray();
								return true;
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				error = $"Failed to decrypt AES_CBC_PKCS7 data - {ex.Message} - {ex.StackTrace}";
				return false;
			}
		}
	}
}

/*
 * Extension helpers for bounded binary reads, text-to-byte conversion, DataRow column access and
 * string splitting. The Try reads check CanRead first, so a short buffer returns false instead of
 * a partial result. BackupDecryptor relies on this when it walks the keybag records.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using MobileConnector;


namespace LibMobileDeviceInterop
{
	internal static class ExtensionMethods
	{
		/// <summary>
		/// Determine if this file lives a given path is an SQLIte DB file, based on the file's header
		/// </summary>
		public static bool IsSQLiteDB(this string inputPath)
		{
			/// 0   	16	Header string: "SQLite format 3\000"
			byte[] headerKeyBytes = new byte[] { 0x65, 0x39, 0x06, 0x75, 0x4B, 0x26, 0x7D, 0x32, 0x37, 0x17, 0x28, 0x4B, 0x37, 0x09, 0x05, 0x08 };
			// Files shorter than the 16-byte table, and any IO exception, give false.
			try
			{
				if (!File.Exists(inputPath))
				{
					return false;
				}
				using (var fileStream = File.OpenRead(inputPath))
				{
					using (BinaryReader reader = new BinaryReader(fileStream))
					{
						if (fileStream.Length < headerKeyBytes.Length)
						{
							return false;
						}
						return reader.ReadBytes(headerKeyBytes.Length).SequenceEqual(headerKeyBytes);
					}
				}
			}
			catch { return false; }
		}

		/// <summary>
		/// Reads exactly length bytes and removes NUL characters. For example, the bytes "ab\0\0"
		/// give "ab".
		/// </summary>
		public static bool TryReadUTF8String(this BinaryReader reader, int length, out string result)
		{
			result = null;
			if (!reader.CanRead(length))
			{
				return false;
			}
			result = Encoding.UTF8.GetString(reader.ReadBytes(length)).Replace("\0", "");
			return true;
		}
		public static bool TryReadBytes(this BinaryReader reader, int length, out byte[] read)
		{
			read = null;
			// Callers cast uint lengths to int, so a stated length of 0x80000000 arrives as a
			// negative number and is rejected here.
			if (length < 0)
			{
				return false;
			}
			if (!reader.CanRead(length))
			{
				return false;
			}
			read = reader.ReadBytes(length);
			return true;
		}

		public static byte[] ReadAllBytes(this BinaryReader reader)
		{
			// Reads up to the stream's total length from the current position. Callers set
			// Position to 0 first, and any exception returns null.
			try { return reader.ReadBytes((Int32)reader.BaseStream.Length); }
			catch { return null; }
		}
		public static Int64 Remaining(this BinaryReader reader) { return reader.BaseStream.Length - reader.BaseStream.Position; }
		public static byte[] ReadRemaining(this BinaryReader reader)
		{
			byte[] remainingBytes;
			// With nothing left to read, TryReadBytes reads zero bytes and returns an empty array.
			if (!reader.TryReadBytes((int)reader.Remaining(), out remainingBytes)) { return new byte[0] { }; }
			return remainingBytes;
		}

		public static byte[] GetBytes(this string input)
		{
			// Returns an empty array instead of throwing, which is how an empty password reaches
			// PBKDF2.
			if (input.IsNullOrEmpty())
			{
				return new byte[] { };
			}
			return Encoding.UTF8.GetBytes(input);
		}

		public static bool TryGetString(this DataRow row, string column, out string result)
		{
			result = string.Empty;
			if (row.Table.Columns.Contains(column))
			{
				// A DBNull value is not a string, so a null cell also returns false here.
				if (!(row.Field<object>(column) is string))
				{
					return false;
				}
				result = row[column] != DBNull.Value ? row.Field<string>(column) : string.Empty;
				return true;
			}
			return false;
		}

		public static byte[] TryGetBlob(this DataRow row, string column)
		{
			if (row.Table.Columns.Contains(column))
			{
				// A missing column, a non-blob value and DBNull all give an empty array, never
				// null.
				if (!(row[column] is byte[]))
				{
					return new byte[] { };
				}
				return row[column] != DBNull.Value ? row.Field<byte[]>(column) : new byte[] { };
			}
			return new byte[] { };
		}

		public static bool TrySplit(this string input, out List<string> elements, string splitOn = ",")
		{
			elements = new List<string>();
			if (input.IsNullOrEmpty())
			{
				return false;
			}
			try
			{
				// Empty pieces are dropped, so ",a,,b" gives ["a","b"] and true, while "," gives
				// false.
				elements = input.Split(new string[] { splitOn }, StringSplitOptions.RemoveEmptyEntries).ToList();
				return elements.Any();
			}
			catch
			{

			}
			return false;
		}

		public static bool CanRead(this BinaryReader reader, int readLength)
		{
			// True only when readLength bytes remain after the current position.
			return reader.BaseStream.Length >= readLength && (reader.BaseStream.Position + readLength) <= reader.BaseStream.Length;
		}
	}
}

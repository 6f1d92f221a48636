// Stand-in for the extension methods of the maker's MobileConnector library, which cannot be had
// here: only the members that the program calls, written from its callers.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using Claunia.PropertyList;

namespace MobileConnector
{
    public static class Extensions
    {
        public static bool IsNullOrEmpty(this string input) => string.IsNullOrEmpty(input);

        public static byte[] HexStringToByteArray(this string hex) => Convert.FromHexString(hex);

        public static string ToHex(this int value) => value.ToString("X");

        public static string ToHex(this byte[] bytes) => bytes == null ? "" : Convert.ToHexString(bytes);

        /// <summary>True, with the value, when the key is present and its value is a T.</summary>
        public static bool TryGetValue<T>(this NSDictionary dictionary, string key, ref T value) where T : NSObject
        {
            if (dictionary == null || !dictionary.TryGetValue(key, out NSObject found) || found is not T typed)
                return false;

            value = typed;
            return true;
        }

        /// <summary>True, with the element, when the index is in range and the element is a T.</summary>
        public static bool TryGetElementAtIndex<T>(this NSArray array, int index, ref T value) where T : NSObject
        {
            if (array == null || index < 0 || index >= array.Count || array[index] is not T typed)
                return false;

            value = typed;
            return true;
        }

        public static bool TryReadBE<T>(this BinaryReader reader, out T value) => TryRead(reader, true, out value);

        public static bool TryReadLE<T>(this BinaryReader reader, out T value) => TryRead(reader, false, out value);

        static bool TryRead<T>(BinaryReader reader, bool bigEndian, out T value)
        {
            value = default;
            if (reader.BaseStream.Length - reader.BaseStream.Position < 4)
                return false;

            byte[] bytes = reader.ReadBytes(4);
            uint raw = bigEndian ? BinaryPrimitives.ReadUInt32BigEndian(bytes) : BinaryPrimitives.ReadUInt32LittleEndian(bytes);

            if (typeof(T) == typeof(uint))
                value = (T)(object)raw;
            else if (typeof(T) == typeof(int))
                value = (T)(object)unchecked((int)raw);
            else
                throw new NotSupportedException($"Reading {typeof(T).Name} is not supported");

            return true;
        }

        public static void AddOrUpdate(this Dictionary<string, object> dictionary, string key, object value) => dictionary[key] = value;
    }
}

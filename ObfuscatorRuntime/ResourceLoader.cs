using System;
using System.IO;
using System.Reflection;

/// <summary>
/// Loads constant tables once from an embedded resource and serves them by index. It also decodes
/// typed arrays from byte blobs.
/// </summary>
internal class ResourceLoader
{
    private delegate string ResourceNameProvider();

    private sealed class ResourceStore
    {
        /// <summary>
        /// Declared before Instance so the delegate is assigned before the constructor reads it.
        /// Static fields initialize in textual order, and a null delegate here would throw.
        /// </summary>
        private static readonly ResourceNameProvider resourceNameProvider = GetResourceName;

        public static readonly ResourceStore Instance = new ResourceStore();

        internal int[] int32Values;
        internal long[] int64Values;
        internal float[] singleValues;
        internal double[] doubleValues;

        private ResourceStore()
        {
            // The resource stream passes through ResourceDecryptor.Decrypt before any table is read,
            // so ReadTables only ever sees the output of ResourceDecryptor.Decrypt.
            Stream stream = ResourceDecryptor.Decrypt(
                Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceNameProvider.Invoke()));
            ReadTables(stream);
        }

        private void ReadTables(Stream stream)
        {
            BinaryReader reader = new BinaryReader(stream);

            // Each count is stored XOR-masked with its own constant. A count of zero or less
            // leaves that table null, so a later Get call on it throws NullReferenceException.
            int count = reader.ReadInt32() ^ 711465191;
            if (count > 0)
            {
                int32Values = new int[count];
                // Fills from the last index down to zero, so entries in the stream are in reverse
                // index order. With a count of 3, the reads land at indexes 2, 1, 0.
                while ((count = count - 1) >= 0)
                {
                    int32Values[count] = reader.ReadInt32() ^ 921914551;
                }
            }

            count = reader.ReadInt32() ^ 1892366447;
            if (count > 0)
            {
                int64Values = new long[count];
                while ((count = count - 1) >= 0)
                {
                    // The int mask widens to long before the XOR, so only the low 32 bits of each
                    // value are unmasked.
                    int64Values[count] = reader.ReadInt64() ^ 723374931;
                }
            }

            // Float and double values are stored unmasked. Only their counts are masked.
            count = reader.ReadInt32() ^ 1099501570;
            if (count > 0)
            {
                singleValues = new float[count];
                while ((count = count - 1) >= 0)
                {
                    singleValues[count] = reader.ReadSingle();
                }
            }

            // The four tables must be read in this order: int, long, float, double. Each count
            // follows right after the previous table's values.
            count = reader.ReadInt32() ^ 1212387576;
            if (count > 0)
            {
                doubleValues = new double[count];
                while ((count = count - 1) >= 0)
                {
                    doubleValues[count] = reader.ReadDouble();
                }
            }
        }

        /// <summary>
        /// Blob layout: masked element count, element type name, a type code, then the elements.
        /// Codes 1 and 2 return byte and char arrays without resolving the type name.
        /// </summary>
        internal static Array ReadObject(Stream stream)
        {
            BinaryReader reader = new BinaryReader(stream);

            int count = reader.ReadInt32() ^ 1437130980;
            string typeName = reader.ReadString();
            byte typeCode = reader.ReadByte();

            if (typeCode == 1)
            {
                byte[] bytes = new byte[count];
                // Read may return fewer than count bytes at the end of the stream. The remaining
                // bytes then stay zero.
                reader.Read(bytes, 0, count);
                return bytes;
            }

            if (typeCode == 2)
            {
                return reader.ReadChars(count);
            }

            // Throws if the type name does not resolve. An unknown type code only fails later,
            // inside FillArray.
            Array array = Array.CreateInstance(Type.GetType(typeName, true), count);
            FillArray(typeCode, array, count, reader);
            return array;
        }

        private static void FillArray(byte typeCode, Array array, int count, BinaryReader reader)
        {
            for (int index = 0; index < count; index++)
            {
                object value;
                switch (typeCode)
                {
                    case 3:
                        value = reader.ReadBoolean();
                        break;
                    case 4:
                        value = reader.ReadDouble();
                        break;
                    case 5:
                        value = reader.ReadInt16();
                        break;
                    case 6:
                        value = reader.ReadInt32();
                        break;
                    case 7:
                        value = reader.ReadInt64();
                        break;
                    case 8:
                        value = reader.ReadSByte();
                        break;
                    case 9:
                        value = reader.ReadSingle();
                        break;
                    case 10:
                        value = reader.ReadUInt16();
                        break;
                    case 11:
                        value = reader.ReadUInt32();
                        break;
                    case 12:
                        value = reader.ReadUInt64();
                        break;
                    case 13:
                        value = reader.ReadDecimal();
                        break;
                    default:
                        // An unknown type code throws on the first element. With a count of zero,
                        // FillArray never enters the loop, so an unknown code returns an empty
                        // array.
                        throw new InvalidOperationException();
                }
                array.SetValue(value, index);
            }
        }
    }

    public static int GetInt(int index)
    {
        return ResourceStore.Instance.int32Values[index];
    }

    public static long GetLong(int index)
    {
        return ResourceStore.Instance.int64Values[index];
    }

    public static float GetFloat(int index)
    {
        return ResourceStore.Instance.singleValues[index];
    }

    public static double GetDouble(int index)
    {
        return ResourceStore.Instance.doubleValues[index];
    }

    public static Array DeserializeArray(byte[] data)
    {
        // The stream is disposed after decoding, so ReadObject must not keep any reference to it.
        using (Stream stream = ResourceDecryptor.Decrypt(new MemoryStream(data)))
        {
            return ResourceStore.ReadObject(stream);
        }
    }

    public static string GetResourceName()
    {
        char[] chars = "=\x1d'%\x14".ToCharArray();
        int index = chars.Length;
        while ((index = index - 1) >= 0)
        {
            // XOR with 117 is its own inverse, so the same loop both encodes and decodes the name.
            chars[index] = (char)(chars[index] ^ 117);
        }
        return new string(chars);
    }
}

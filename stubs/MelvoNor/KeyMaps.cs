// Replacement for the storage library that the engine is built on, which can't be had: key maps,
// which turn keys into index bytes that sort as the keys do, and the codec of keys and records.
using System;
using System.IO;
using System.Text;
using System.Xml.Serialization;

namespace MelvoNor.Data
{
    public enum SortOrderMap
    {
        Ascending,
        Descending
    }

    public interface IKeyMap<T>
    {
        byte[] ToIndex(T key);
    }

    public class StringKeyMap : IKeyMap<string>
    {
        private readonly int _maxLength;
        private readonly SortOrderMap _order;

        public StringKeyMap(int maxLength, SortOrderMap order)
        {
            _maxLength = maxLength;
            _order = order;
        }

        /// <summary>UTF-8 of at most maxLength characters; descending inverts the bytes and ends them with 0xFF.</summary>
        public byte[] ToIndex(string key)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(key.Length > _maxLength ? key.Substring(0, _maxLength) : key);
            if (_order == SortOrderMap.Ascending)
            {
                return bytes;
            }
            var index = new byte[bytes.Length + 1];
            for (int i = 0; i < bytes.Length; i++)
            {
                index[i] = (byte)~bytes[i];
            }
            index[bytes.Length] = 0xFF;
            return index;
        }

        public override string ToString()
        {
            return "StringKeyMap(" + _maxLength + ", " + _order + ")";
        }
    }

    /// <summary>
    /// Integers big-endian (signed ones with the sign bit flipped), DateTime by its ticks, string as
    /// UTF-8, byte[] as is; any other key by its codec bytes.
    /// </summary>
    internal class DefaultKeyMap<T> : IKeyMap<T>
    {
        public byte[] ToIndex(T key)
        {
            object value = key;
            switch (value)
            {
                case byte[] bytes:
                    return (byte[])bytes.Clone();
                case string text:
                    return Encoding.UTF8.GetBytes(text);
                case DateTime date:
                    return BigEndian((ulong)date.Ticks ^ 0x8000000000000000);
                case sbyte _:
                case short _:
                case int _:
                case long _:
                    return BigEndian((ulong)Convert.ToInt64(value) ^ 0x8000000000000000);
                case byte _:
                case ushort _:
                case uint _:
                case ulong _:
                    return BigEndian(Convert.ToUInt64(value));
                default:
                    return Codec.Serialize(typeof(T), value);
            }
        }

        public override string ToString()
        {
            return "DefaultKeyMap<" + typeof(T).Name + ">";
        }

        private static byte[] BigEndian(ulong value)
        {
            var bytes = new byte[8];
            for (int i = 7; i >= 0; i--, value >>= 8)
            {
                bytes[i] = (byte)value;
            }
            return bytes;
        }
    }

    /// <summary>A marker byte for null, then primitives, string, byte[] and DateTime in plain binary, anything else as XML.</summary>
    internal static class Codec
    {
        public static byte[] Serialize(Type type, object value)
        {
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream, Encoding.UTF8);
            writer.Write(value != null);
            if (value == null)
            {
                return stream.ToArray();
            }
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.String:
                    writer.Write((string)value);
                    break;
                case TypeCode.DateTime:
                    writer.Write(((DateTime)value).ToBinary());
                    break;
                case TypeCode.Boolean:
                    writer.Write((bool)value);
                    break;
                case TypeCode.Char:
                    writer.Write((char)value);
                    break;
                case TypeCode.SByte:
                case TypeCode.Int16:
                case TypeCode.Int32:
                case TypeCode.Int64:
                    writer.Write(Convert.ToInt64(value));
                    break;
                case TypeCode.Byte:
                case TypeCode.UInt16:
                case TypeCode.UInt32:
                case TypeCode.UInt64:
                    writer.Write(Convert.ToUInt64(value));
                    break;
                case TypeCode.Single:
                    writer.Write((float)value);
                    break;
                case TypeCode.Double:
                    writer.Write((double)value);
                    break;
                case TypeCode.Decimal:
                    writer.Write((decimal)value);
                    break;
                default:
                    if (type == typeof(byte[]))
                    {
                        writer.Write((byte[])value);
                    }
                    else
                    {
                        new XmlSerializer(type).Serialize(stream, value);
                    }
                    break;
            }
            return stream.ToArray();
        }

        public static object Deserialize(Type type, byte[] data)
        {
            var stream = new MemoryStream(data);
            var reader = new BinaryReader(stream, Encoding.UTF8);
            if (!reader.ReadBoolean())
            {
                return null;
            }
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.String:
                    return reader.ReadString();
                case TypeCode.DateTime:
                    return DateTime.FromBinary(reader.ReadInt64());
                case TypeCode.Boolean:
                    return reader.ReadBoolean();
                case TypeCode.Char:
                    return reader.ReadChar();
                case TypeCode.SByte:
                case TypeCode.Int16:
                case TypeCode.Int32:
                case TypeCode.Int64:
                    return Integer(reader.ReadInt64(), type);
                case TypeCode.Byte:
                case TypeCode.UInt16:
                case TypeCode.UInt32:
                case TypeCode.UInt64:
                    return Integer(reader.ReadUInt64(), type);
                case TypeCode.Single:
                    return reader.ReadSingle();
                case TypeCode.Double:
                    return reader.ReadDouble();
                case TypeCode.Decimal:
                    return reader.ReadDecimal();
            }
            if (type == typeof(byte[]))
            {
                return data.Length == 1 ? new byte[0] : reader.ReadBytes(data.Length - 1);
            }
            return new XmlSerializer(type).Deserialize(stream);
        }

        private static object Integer(object value, Type type)
        {
            return type.IsEnum ? Enum.ToObject(type, value) : Convert.ChangeType(value, type);
        }
    }
}

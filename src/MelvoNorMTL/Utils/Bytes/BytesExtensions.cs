/*
 * Converts int and short values to and from big-endian byte arrays, with the most significant byte
 * first.
 */
namespace MelvoNor.MTL.Utils.Bytes
{
    public static class BytesExtensions
    {
        public static byte[] To_4_bytes_array_BigEndian(this int value)
        {
            return new byte[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
        }

        public static byte[] To_2_bytes_array_BigEndian(this short value)
        {
            return new byte[] { (byte)(value >> 8), (byte)value };
        }

        public static int To_Int32_BigEndian(this byte[] value)
        {
            // The array needs at least four bytes. For example, {0,0,1,2} gives 258, and 0x80 in
            // the first byte sets the sign bit, giving a negative result.
            return (value[0] << 24) | (value[1] << 16) | (value[2] << 8) | value[3];
        }

        public static short To_Int16_BigEndian(this byte[] value)
        {
            return (short)((value[0] << 8) | value[1]);
        }
    }
}

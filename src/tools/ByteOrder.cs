using System;

namespace tools
{
    public class ByteOrder
    {
        public enum Endian { big_endian, little_endian }

        /// <summary>
        /// Writes value into length bytes of buffer from offset: most significant byte first for
        /// big_endian, least significant first for little_endian.
        /// </summary>
        public static void putUInt16(UInt16 value, Endian endian, byte[] buffer, int offset, int length)
        {
            for (int i = 0; i < length; i++)
            {
                byte b = (byte)((ulong)value >> (8 * i));
                if (endian == Endian.big_endian)
                    buffer[offset + length - 1 - i] = b;
                else
                    buffer[offset + i] = b;
            }
        }
    }
}

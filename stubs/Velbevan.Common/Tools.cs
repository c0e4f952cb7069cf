// Stand-in for the Velbevan server's common library (Velbevan.Tools), which can't be had:
// only the members that the NORVETOR driver calls.
using System;
using System.Buffers.Binary;

namespace Velbevan.Tools
{
    public class Logger
    {
        public static readonly Logger Instence = new Logger();

        public void Debug(string format, params object[] args) => Console.WriteLine(format, args);

        public void Error(string message) => Console.Error.WriteLine(message);
    }

    public static class StrTool
    {
        /// <summary>CRC-16/MODBUS of the bytes, low byte first.</summary>
        public static byte[] CRC_16(byte[] data, int offset, int length)
        {
            ushort crc = 0xFFFF;
            for (int i = offset; i < offset + length; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
            }
            return new byte[] { (byte)crc, (byte)(crc >> 8) };
        }

        public static int GetInt32(byte[] data, int pos) => BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(pos));

        public static ushort GetUInt16(byte[] data, int pos) => BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(pos));

        public static short GetInt16(byte[] data, int pos) => BinaryPrimitives.ReadInt16BigEndian(data.AsSpan(pos));
    }
}

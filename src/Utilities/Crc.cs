/*
 * Crc checks its arguments before handing the CRC-16 and CRC-32 calculations to native routines.
 * Each whole-buffer overload checks for null, then forwards to the matching range overload with
 * offset 0 and the full length. The range overload checks offset, count and bounds, and passes the
 * seed to native code unchanged.
 */
using System;
using System.Runtime.CompilerServices;
using Microsoft.SPOT;

namespace RENVABEX.Utilities
{
    public static class Crc
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        static extern ushort NativeCrc16(byte[] buffer, int offset, int count, ushort seed);

        [MethodImpl(MethodImplOptions.InternalCall)]
        static extern uint NativeCrc32(byte[] buffer, int offset, int count, uint seed);

        /// <summary>
        /// The null check must run first because the next line reads buffer.Length. An empty buffer
        /// gives a count of 0, which the range overload rejects.
        /// </summary>
        public static ushort Crc16(byte[] buffer, ushort seed)
        {
            if (buffer == null) throw new ArgumentNullException("buffer");
            return Crc16(buffer, 0, buffer.Length, seed);
        }

        public static uint Crc32(byte[] buffer, uint seed)
        {
            if (buffer == null) throw new ArgumentNullException("buffer");
            return Crc32(buffer, 0, buffer.Length, seed);
        }

        public static ushort Crc16(byte[] buffer, int offset, int count, ushort seed)
        {
            if (offset < 0) throw new ArgumentOutOfRangeException("offset", "offset may not be negative.");
            // Zero is rejected, so an empty range throws instead of returning the seed.
            if (count <= 0) throw new ArgumentOutOfRangeException("count", "count must be positive.");
            // This runs after the offset and count checks. With a null buffer and a negative
            // offset, the offset exception is the one thrown.
            if (buffer == null) throw new ArgumentNullException("buffer");
            // For example, a buffer of length 10 with offset 8 and count 3 needs 11 bytes, so it
            // throws. Offset 7 with count 3 ends exactly at the buffer's end and is accepted.
            if (buffer.Length < offset + count) throw new ArgumentOutOfRangeException("buffer", "offset + count must be no more than buffer.Length.");

            return NativeCrc16(buffer, offset, count, seed);
        }

        public static uint Crc32(byte[] buffer, int offset, int count, uint seed)
        {
            if (offset < 0) throw new ArgumentOutOfRangeException("offset", "offset may not be negative.");
            if (count <= 0) throw new ArgumentOutOfRangeException("count", "count must be positive.");
            if (buffer == null) throw new ArgumentNullException("buffer");
            if (buffer.Length < offset + count) throw new ArgumentOutOfRangeException("buffer", "offset + count must be no more than buffer.Length.");

            return NativeCrc32(buffer, offset, count, seed);
        }
    }
}

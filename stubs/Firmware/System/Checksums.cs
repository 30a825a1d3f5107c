// Firmware stand-in: the board's one CRC computation, which every native that checksums data uses.
namespace Firmware
{
    internal static class Checksums
    {
        /// <summary>
        /// CRC-16-CCITT (polynomial 0x1021, most significant bit first, no final XOR) over
        /// buffer[offset, offset + count), starting from seed: 0xFFFF gives CRC-16/CCITT-FALSE.
        /// </summary>
        internal static ushort Crc16Ccitt(byte[] buffer, int offset, int count, ushort seed)
        {
            int crc = seed;
            for (int i = offset; i < offset + count; i++)
            {
                crc ^= buffer[i] << 8;
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 0x8000) != 0 ? (crc << 1) ^ 0x1021 : crc << 1;
                }
            }
            return (ushort)crc;
        }

        /// <summary>
        /// CRC-32 of IEEE 802.3 (reflected polynomial 0xEDB88320, inverted in and out) over
        /// buffer[offset, offset + count), continuing from seed, the CRC of the data before: 0 to start.
        /// </summary>
        internal static uint Crc32(byte[] buffer, int offset, int count, uint seed)
        {
            uint crc = ~seed;
            for (int i = offset; i < offset + count; i++)
            {
                crc ^= buffer[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
                }
            }
            return ~crc;
        }
    }
}

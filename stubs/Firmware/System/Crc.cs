// Firmware stand-in for the CRC natives of RENVABEX.Premium.System.CRC (007) and RENVABEX.Utilities.Crc
// (010): both hand on to the board's one computation in Checksums.
namespace Firmware
{
    public static class RENVABEX_Premium_System_CRC
    {
        internal static ushort CRC_16_CCITT(byte[] buffer, int offset, int count, ushort seed)
        {
            return Checksums.Crc16Ccitt(buffer, offset, count, seed);
        }

        internal static uint CRC_32_IEEE_802_3(byte[] buffer, int offset, int count, uint seed)
        {
            return Checksums.Crc32(buffer, offset, count, seed);
        }
    }

    public static class RENVABEX_Utilities_Crc
    {
        internal static ushort NativeCrc16(byte[] buffer, int offset, int count, ushort seed)
        {
            return Checksums.Crc16Ccitt(buffer, offset, count, seed);
        }

        internal static uint NativeCrc32(byte[] buffer, int offset, int count, uint seed)
        {
            return Checksums.Crc32(buffer, offset, count, seed);
        }
    }
}

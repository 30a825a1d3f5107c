// Firmware stand-in for the natives of RENVABEX.Premium.System.Util (007); its public members are the other
// side: the analog output that PCM audio plays on, the MAC address of each interface, the application protection.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using RENVABEX.Premium.System;

namespace Firmware
{
    public static class RENVABEX_Premium_System_Util
    {
        /// <summary>The MAC address set for each network interface.</summary>
        public static readonly Dictionary<NetworkInterface, byte[]> MACAddresses = new Dictionary<NetworkInterface, byte[]>();

        /// <summary>The application protection level and key last set.</summary>
        public static byte ProtectionLevel { get; private set; }
        public static byte[] ProtectionKey { get; private set; }

        /// <summary>The analog output channel, sample rate and samples of the PCM audio played last.</summary>
        public static byte AudioChannel { get; private set; }
        public static int AudioRate { get; private set; }
        public static byte[] AudioSamples { get; private set; }

        internal static void FlushExtendedWeakReferences()
        {
            // The stand-in board keeps no extended weak references, so there is nothing to write to flash.
        }

        internal static void InsertValueIntoArray(string str, byte[] bytes, int offset, bool nullTerminate)
        {
            int count = Encoding.UTF8.GetBytes(str, 0, str.Length, bytes, offset);
            if (nullTerminate) bytes[offset + count] = 0;
        }

        internal static void InsertValueIntoArray(float f, byte[] buffer, int offset)
        {
            BinaryPrimitives.WriteSingleLittleEndian(new Span<byte>(buffer, offset, 4), f);
        }

        internal static void ExtractValueFromArray(out float f, byte[] buffer, int offset)
        {
            f = BinaryPrimitives.ReadSingleLittleEndian(new ReadOnlySpan<byte>(buffer, offset, 4));
        }

        internal static void BitmapConvertBPP(byte[] bitmapBuffer, byte[] outputBuffer, Util.BPP_Type bpp)
        {
            Pixels.Convert(Pixels.FromBytes(bitmapBuffer), outputBuffer, (int)bpp);
        }

        internal static void BitmapToBMPFile(byte[] bitmapBuffer, int bitmapWidth, int bitmapHeight, byte[] outputFileBuffer)
        {
            Pixels.ToBmpFile(Pixels.FromBytes(bitmapBuffer), bitmapWidth, bitmapHeight, outputFileBuffer);
        }

        internal static int IOCTL(uint driverID, uint n1, uint n2, byte[] b1, byte[] b2, uint[] a)
        {
            // The stand-in board has no drivers: every driver ID is unknown, which the firmware answers with -1.
            return -1;
        }

        /// <summary>Parses the text of line[0, length) as numbers between delimiters, until values is full or a field is no number.</summary>
        internal static int SplitToArray(byte[] line, int length, char delim, float[] values)
        {
            string[] fields = Encoding.UTF8.GetString(line, 0, length).Split(delim);
            int count = 0;
            while (count < fields.Length && count < values.Length &&
                float.TryParse(fields[count].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out values[count]))
            {
                count++;
            }
            return count;
        }

        internal static void SetApplicationProtection(byte level, byte[] key)
        {
            ProtectionLevel = level;
            ProtectionKey = key == null ? null : (byte[])key.Clone();
        }

        internal static void SetMACAddress(NetworkInterface network_interface, byte[] mac_addess)
        {
            MACAddresses[network_interface] = (byte[])mac_addess.Clone();
        }

        internal static void PlayPCMAudio(byte channel, byte[] data, int offset, int count, int dataRate)
        {
            byte[] samples = new byte[count];
            Array.Copy(data, offset, samples, 0, count);
            AudioChannel = channel;
            AudioRate = dataRate;
            AudioSamples = samples;
        }
    }
}

/*
 * Checks the system helpers against fixed inputs and against each other: MathEx, two CRC classes
 * (CRC and Crc), two XTEA classes (XTEA and Xtea), and the Util and Bitmaps routines. Util covers
 * values in byte arrays, pixel format conversion, BMP files, MAC addresses, protection, PCM audio
 * and IOCTL. Where two classes do the same job, the tests feed one's output into the other, so the
 * two must agree byte for byte. The side effects of Util calls are read back through the Firmware
 * class aliased UtilSide.
 */
using System;
using System.Text;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using RENVABEX.Premium.System;
using RENVABEX.Utilities;
using Xunit;
using UtilSide = Firmware.RENVABEX_Premium_System_Util;

// The libraries keep static state, as the board does, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RENVABEX.Tests
{
    public class SystemTests
    {
        /// <summary>
        /// The nine ASCII digits are the input for the CRC checks: 0x29B1 for the 16-bit CRC seeded
        /// with 0xFFFF, and 0xCBF43926 for the 32-bit CRC seeded with 0.
        /// </summary>
        private static readonly byte[] Check = Encoding.ASCII.GetBytes("123456789");

        // XTEA's published vector: key 00..0F, plain text "ABCDEFGH".
        private static readonly byte[] VectorKey = { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15 };
        private static readonly byte[] VectorPlain = Encoding.ASCII.GetBytes("ABCDEFGH");
        private static readonly byte[] VectorCipher = { 0x49, 0x7D, 0xF3, 0xD0, 0x72, 0x61, 0x2C, 0xB5 };

        // White, black, red, green, blue, a gray just under half bright, one just over, magenta.
        private static readonly ushort[] Pixels = { 0xFFFF, 0x0000, 0xF800, 0x07E0, 0x001F, 0x7BEF, 0x8410, 0xF81F };

        /// <summary>
        /// Lays out each 16-bit pixel low byte first, in the order of Pixels; red, 0xF800, becomes
        /// 0x00 then 0xF8. Both Util and Bitmaps read this raw buffer.
        /// </summary>
        private static byte[] PixelBytes()
        {
            byte[] bytes = new byte[2 * Pixels.Length];
            for (int i = 0; i < Pixels.Length; i++)
            {
                bytes[2 * i] = (byte)Pixels[i];
                bytes[2 * i + 1] = (byte)(Pixels[i] >> 8);
            }
            return bytes;
        }

        [Fact]
        public void MathExComputesOnTheFirmware()
        {
            // Floor rounds toward negative infinity, so -2.5 gives -3; the trigonometric and
            // exponential results are compared to twelve decimal places, and the square root
            // exactly.
            Assert.Equal(1.4142135623730951, MathEx.Sqrt(2));
            Assert.Equal(1.0, MathEx.Sin(MathEx.PI / 2), 12);
            Assert.Equal(MathEx.E, MathEx.Exp(1), 12);
            Assert.Equal(-3.0, MathEx.Floor(-2.5));
            Assert.Equal(0.7853981633974483, MathEx.Atan2(1, 1), 12);
        }

        [Fact]
        public void BothPartsComputeCrcsThatContinueFromTheSeed()
        {
            // Both libraries give the same check values over all nine bytes.
            Assert.Equal(0x29B1, CRC.CRC_16_CCITT(Check, 0, 9, 0xFFFF));
            Assert.Equal(0xCBF43926u, CRC.CRC_32_IEEE_802_3(Check, 0, 9, 0));
            Assert.Equal(0x29B1, Crc.Crc16(Check, 0xFFFF));
            Assert.Equal(0xCBF43926u, Crc.Crc32(Check, 0));

            // The data is split after four bytes, and the first part's CRC is passed as the seed
            // for the remaining five. This gives the whole-buffer value in both directions across
            // the two libraries, so the seed carries the running CRC state.
            Assert.Equal(0x29B1, Crc.Crc16(Check, 4, 5, CRC.CRC_16_CCITT(Check, 0, 4, 0xFFFF)));
            Assert.Equal(0xCBF43926u, CRC.CRC_32_IEEE_802_3(Check, 4, 5, Crc.Crc32(Check, 0, 4, 0)));
        }

        [Fact]
        public void CrcChecksItsArguments()
        {
            // Crc rejects a negative offset, a zero count, an empty array, and a range past the
            // end: offset 5 with count 5 needs ten bytes, but there are nine. A null buffer gives
            // ArgumentNullException in both overloads.
            Assert.Throws<ArgumentOutOfRangeException>(() => Crc.Crc16(Check, -1, 2, 0));
            Assert.Throws<ArgumentOutOfRangeException>(() => Crc.Crc16(Check, 0, 0, 0));
            Assert.Throws<ArgumentOutOfRangeException>(() => Crc.Crc16(new byte[0], 0));
            Assert.Throws<ArgumentOutOfRangeException>(() => Crc.Crc16(Check, 5, 5, 0));
            Assert.Throws<ArgumentNullException>(() => Crc.Crc16(null, 0, 1, 0));
            Assert.Throws<ArgumentNullException>(() => Crc.Crc16(null, 0));

            Assert.Throws<ArgumentOutOfRangeException>(() => Crc.Crc32(Check, -1, 2, 0));
            Assert.Throws<ArgumentOutOfRangeException>(() => Crc.Crc32(Check, 0, 0, 0));
            Assert.Throws<ArgumentOutOfRangeException>(() => Crc.Crc32(Check, 5, 5, 0));
            Assert.Throws<ArgumentNullException>(() => Crc.Crc32(null, 0, 1, 0));
            Assert.Throws<ArgumentNullException>(() => Crc.Crc32(null, 0));
        }

        [Fact]
        public void XteaEncryptsToThePublishedVectorAndDecryptsBack()
        {
            // Xtea works on whole arrays or on offset ranges; the eight-byte block encrypts to the
            // vector and decrypts back.
            Xtea xtea = new Xtea(VectorKey);
            Assert.Equal(VectorCipher, xtea.Encrypt(VectorPlain));
            Assert.Equal(VectorPlain, xtea.Decrypt(VectorCipher));

            byte[] plain = Encoding.ASCII.GetBytes("0123456789abcdef");
            byte[] cipher = new byte[16];
            // Decrypting into a 20-byte buffer at offset 4 places the 16 plain bytes at indexes 4
            // through 19.
            xtea.Encrypt(plain, cipher);
            byte[] back = new byte[20];
            xtea.Decrypt(cipher, 0, 16, back, 4);
            Assert.Equal(plain, back[4..20]);

            // Flipping one bit of the last key byte and assigning it through Key changes the
            // cipher text, so the setter replaces the key used by later calls.
            byte[] otherKey = (byte[])VectorKey.Clone();
            otherKey[15] ^= 1;
            xtea.Key = otherKey;
            Assert.NotEqual(cipher, xtea.Encrypt(plain));

            // A generated key is not the one that the clock at that moment would seed.
            int before = (int)DateTime.UtcNow.Ticks;
            byte[] generated = new Xtea().Key;
            int after = (int)DateTime.UtcNow.Ticks;
            for (int seed = before; seed != after + 1; seed++) Assert.NotEqual(Xtea.GenerateKey(seed), generated);
        }

        [Fact]
        public void PremiumXteaEncryptsToThePublishedVectorWithOffsets()
        {
            // XTEA takes source and target offsets plus a count: the plain block sits at offset 3
            // of a twelve-byte buffer, and its cipher is written at offset 2 of a ten-byte one.
            XTEA xtea = new XTEA(VectorKey);
            byte[] plain = new byte[12];
            Array.Copy(VectorPlain, 0, plain, 3, 8);
            byte[] cipher = new byte[10];
            xtea.Encrypt(plain, 3, cipher, 2, 8);
            Assert.Equal(VectorCipher, cipher[2..10]);

            byte[] back = new byte[8];
            xtea.Decrypt(cipher, 2, back, 0, 8);
            Assert.Equal(VectorPlain, back);

            byte[] otherKey = (byte[])VectorKey.Clone();
            // A change in the first key byte also alters the output, as the last byte did for
            // Xtea.
            otherKey[0] ^= 1;
            byte[] other = new byte[8];
            new XTEA(otherKey).Encrypt(VectorPlain, 0, other, 0, 8);
            Assert.NotEqual(VectorCipher, other);
        }

        [Fact]
        public void XteaChecksKeyAndLengths()
        {
            // XTEA rejects a 15-byte key with ArgumentException. Xtea rejects a 17-byte key and an
            // eight-byte one through Key with ArgumentOutOfRangeException, and a null key with
            // ArgumentNullException.
            Assert.Throws<ArgumentException>(() => new XTEA(new byte[15]));
            Assert.Throws<ArgumentOutOfRangeException>(() => new Xtea(new byte[17]));
            Assert.Throws<ArgumentNullException>(() => new Xtea(null));
            Xtea xtea = new Xtea(VectorKey);
            Assert.Throws<ArgumentOutOfRangeException>(() => xtea.Key = new byte[8]);

            // Data lengths of 12, 7 and 0 bytes fail. So do an eight-byte input with a nine-byte
            // output, a nine-byte input with an eight-byte output, and a negative output offset.
            Assert.Throws<ArgumentOutOfRangeException>(() => xtea.Encrypt(new byte[12]));
            Assert.Throws<ArgumentOutOfRangeException>(() => xtea.Decrypt(new byte[7]));
            Assert.Throws<ArgumentOutOfRangeException>(() => xtea.Encrypt(new byte[8], new byte[9]));
            Assert.Throws<ArgumentOutOfRangeException>(() => xtea.Decrypt(new byte[9], new byte[8]));
            Assert.Throws<ArgumentOutOfRangeException>(() => xtea.Encrypt(new byte[16], 0, 12, new byte[16], 0));
            Assert.Throws<ArgumentOutOfRangeException>(() => xtea.Decrypt(new byte[16], 0, 0, new byte[16], 0));
            Assert.Throws<ArgumentOutOfRangeException>(() => xtea.Encrypt(new byte[16], 0, 8, new byte[16], -1));
        }

        [Fact]
        public void UtilInsertsAndExtractsValues()
        {
            byte[] buffer = { 9, 9, 9, 9, 9, 9, 9, 9 };
            // A string is written as its ASCII bytes at the offset; with the last argument true a
            // zero byte follows, here at index 6.
            Util.InsertValueIntoArray("ab", buffer, 1, false);
            Assert.Equal(new byte[] { 9, (byte)'a', (byte)'b', 9, 9, 9, 9, 9 }, buffer);
            Util.InsertValueIntoArray("cd", buffer, 4, true);
            Assert.Equal(new byte[] { 9, (byte)'a', (byte)'b', 9, (byte)'c', (byte)'d', 0, 9 }, buffer);

            // A float is written as its four IEEE 754 bytes, low byte first: 1.5f is 0x3FC00000,
            // so it is stored as 00 00 C0 3F over the string bytes written before.
            // ExtractValueFromArray reads the same four bytes back.
            Util.InsertValueIntoArray(1.5f, buffer, 2);
            Assert.Equal(new byte[] { 0, 0, 0xC0, 0x3F }, buffer[2..6]);
            float f;
            Util.ExtractValueFromArray(out f, buffer, 2);
            Assert.Equal(1.5f, f);
        }

        [Fact]
        public void UtilSplitsALineIntoFloats()
        {
            // Only the first ten bytes, "1.5;-2;3e2", are parsed, which gives three values and
            // leaves the rest of the array at zero; exponent notation is accepted.
            byte[] line = Encoding.ASCII.GetBytes("1.5;-2;3e2;7\r\n");
            float[] values = new float[5];
            Assert.Equal(3, Util.SplitToArray(line, 10, ';', values));
            Assert.Equal(new float[] { 1.5f, -2f, 300f, 0, 0 }, values);

            float[] two = new float[2];
            // With the whole line but a two-element array, parsing stops once the array is full
            // and returns 2.
            Assert.Equal(2, Util.SplitToArray(line, line.Length, ';', two));
            Assert.Equal(new float[] { 1.5f, -2f }, two);
        }

        [Fact]
        public void UtilConvertsRawPixelsToEachFormatAndToABmpFile()
        {
            // The five expected arrays are indexed by the BPP_Type values 0 to 4. The first is a
            // single byte for all eight pixels, and each of the others has one byte per pixel.
            byte[] raw = PixelBytes();
            byte[][] expected =
            {
                new byte[] { 0x83 },
                new byte[] { 0xFF, 0x00, 0xE0, 0x1C, 0x03, 0x6D, 0x92, 0xE3 },
                new byte[] { 0xFF, 0x00, 0xFF, 0x00, 0x00, 0x7B, 0x84, 0xFF },
                new byte[] { 0xFF, 0x00, 0x00, 0xFF, 0x00, 0x7D, 0x82, 0x00 },
                new byte[] { 0xFF, 0x00, 0x00, 0x00, 0xFF, 0x7B, 0x84, 0xFF },
            };
            for (int bpp = 0; bpp < 5; bpp++)
            {
                byte[] output = new byte[expected[bpp].Length];
                Util.BitmapConvertBPP(raw, output, (Util.BPP_Type)bpp);
                Assert.Equal(expected[bpp], output);
            }
            // The red pixel, third, in each 16-bit format.
            byte[][] red = { new byte[] { 0xF8, 0 }, new byte[] { 0, 0xF8 }, new byte[] { 0, 0x1F }, new byte[] { 0x1F, 0 } };
            // BPP_Type values 5 through 8 produce two bytes per pixel, so the third pixel, red,
            // sits at bytes 4 and 5.
            for (int i = 0; i < 4; i++)
            {
                byte[] output = new byte[16];
                Util.BitmapConvertBPP(raw, output, (Util.BPP_Type)(5 + i));
                Assert.Equal(red[i], output[4..6]);
            }

            // A 54-byte header plus four by two pixels at three bytes each gives 54 + 24 = 78, the
            // file size the header records. Each row is 12 bytes, a multiple of four, so no row
            // padding is added.
            byte[] file = new byte[54 + 4 * 2 * 3];
            Util.BitmapToBMPFile(raw, 4, 2, file);
            Assert.Equal((byte)'B', file[0]);
            Assert.Equal((byte)'M', file[1]);
            Assert.Equal(78, BitConverter.ToInt32(file, 2));
            // The header holds the start of the pixel data at offset 10, the width and height at
            // 18 and 22, and the bits per pixel at 28.
            Assert.Equal(54, BitConverter.ToInt32(file, 10));
            Assert.Equal(4, BitConverter.ToInt32(file, 18));
            Assert.Equal(2, BitConverter.ToInt32(file, 22));
            Assert.Equal(24, BitConverter.ToInt16(file, 28));
            // Rows bottom up, each pixel blue, green, red: the blue pixel opens the file's pixels,
            // the white one opens its second row, the red one follows the black one.
            Assert.Equal(new byte[] { 0xFF, 0, 0 }, file[54..57]);
            // The second stored row starts at 54 + 12 = 66.
            Assert.Equal(new byte[] { 0xFF, 0xFF, 0xFF, 0, 0, 0, 0, 0, 0xFF }, file[66..75]);
        }

        [Fact]
        public void BitmapsConvertABitmapsPixelsAsUtilDoes()
        {
            // A 4 by 2 bitmap holds eight pixels, 16 bytes at 16 bits each; SetBuffer and
            // GetBuffer accept either bytes or ushorts in the layout of PixelBytes.
            Bitmap bitmap = new Bitmap(4, 2);
            Bitmaps.SetBuffer(bitmap, PixelBytes());
            ushort[] pixels = new ushort[8];
            Bitmaps.GetBuffer(bitmap, pixels);
            Assert.Equal(Pixels, pixels);

            // The second SetBuffer replaces all of the first, so the bytes read back match Pixels
            // alone.
            Bitmaps.SetBuffer(bitmap, new ushort[] { 1, 2, 3, 4, 5, 6, 7, 8 });
            Bitmaps.SetBuffer(bitmap, Pixels);
            byte[] bytes = new byte[16];
            Bitmaps.GetBuffer(bitmap, bytes);
            Assert.Equal(PixelBytes(), bytes);

            // The loop casts the same number to Bitmaps.BitsPerPixel and to Util.BPP_Type, so the
            // two enums share values up to BPP16_BGR_LE. Each conversion, in a buffer sized by
            // Bitmaps, must equal Util's output.
            for (int bpp = 0; bpp <= (int)Bitmaps.BitsPerPixel.BPP16_BGR_LE; bpp++)
            {
                byte[] converted = Bitmaps.Convert(bitmap, (Bitmaps.BitsPerPixel)bpp);
                byte[] expected = new byte[converted.Length];
                Util.BitmapConvertBPP(bytes, expected, (Util.BPP_Type)bpp);
                Assert.Equal(expected, converted);
            }
            Assert.Equal(new byte[] { 0x83 }, Bitmaps.Convert(bitmap, Bitmaps.BitsPerPixel.BPP1_x128));

            // ConvertToFile allocates its own 78-byte array and fills it as Util.BitmapToBMPFile
            // does.
            byte[] file = new byte[78];
            Util.BitmapToBMPFile(bytes, 4, 2, file);
            Assert.Equal(file, Bitmaps.ConvertToFile(bitmap));
        }

        [Fact]
        public void BitmapsCheckBufferSizes()
        {
            Bitmap bitmap = new Bitmap(4, 2);
            // For this bitmap, raw buffers one byte or one ushort off 16 bytes or 8 ushorts are
            // rejected in both directions. So are a 77-byte file buffer and a nine-byte BPP8_RGB
            // buffer, and a BitsPerPixel value outside the enum gives ArgumentException.
            Assert.Throws<ArgumentOutOfRangeException>(() => Bitmaps.Convert(bitmap, Bitmaps.BitsPerPixel.BPP8_RGB, new byte[9]));
            Assert.Throws<ArgumentOutOfRangeException>(() => Bitmaps.ConvertToFile(bitmap, new byte[77]));
            Assert.Throws<ArgumentOutOfRangeException>(() => Bitmaps.GetBuffer(bitmap, new byte[15]));
            Assert.Throws<ArgumentOutOfRangeException>(() => Bitmaps.GetBuffer(bitmap, new ushort[9]));
            Assert.Throws<ArgumentOutOfRangeException>(() => Bitmaps.SetBuffer(bitmap, new byte[17]));
            Assert.Throws<ArgumentOutOfRangeException>(() => Bitmaps.SetBuffer(bitmap, new ushort[7]));
            Assert.Throws<ArgumentException>(() => Bitmaps.RequiredBufferSize(bitmap, (Bitmaps.BitsPerPixel)9));
        }

        [Fact]
        public void UtilKeepsMacAddressesAndProtection()
        {
            // The library keeps its own copy of each address: changing the caller's array
            // afterwards leaves the stored Wi-Fi address ending in 7.
            Util.SetMACAddress(NetworkInterface.Built_In_Ethernet, new byte[] { 0, 0x21, 3, 4, 5, 6 });
            byte[] wifi = { 2, 0x21, 3, 4, 5, 7 };
            Util.SetMACAddress(NetworkInterface.RS910_Wifi, wifi);
            wifi[5] = 0;
            Assert.Equal(new byte[] { 0, 0x21, 3, 4, 5, 6 }, UtilSide.MACAddresses[NetworkInterface.Built_In_Ethernet]);
            Assert.Equal(new byte[] { 2, 0x21, 3, 4, 5, 7 }, UtilSide.MACAddresses[NetworkInterface.RS910_Wifi]);

            // Level_2 is stored as the number 2, together with the key bytes.
            Util.SetApplicationProtection(ApplicationProtectionLevel.Level_2, new byte[] { 1, 2, 3, 4 });
            Assert.Equal(2, UtilSide.ProtectionLevel);
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, UtilSide.ProtectionKey);
        }

        [Fact]
        public void UtilPlaysPcmAudioOnTheAnalogOutput()
        {
            byte[] data = { 10, 20, 30, 40, 50 };
            // Offset 1 and count 3 select the bytes 20, 30 and 40; ANALOG_OUTPUT_0 is recorded as
            // channel 0, along with the rate.
            Util.PlayPCMAudio(Cpu.AnalogOutputChannel.ANALOG_OUTPUT_0, data, 1, 3, 8000);
            Assert.Equal(0, UtilSide.AudioChannel);
            Assert.Equal(8000, UtilSide.AudioRate);
            Assert.Equal(new byte[] { 20, 30, 40 }, UtilSide.AudioSamples);
        }

        [Fact]
        public void BoardWithoutDriversAnswersIoctlAsForAnUnknownDriverAndFlushes()
        {
            // With no driver installed, IOCTL returns -1 for this code, and the two flush calls
            // must complete without throwing.
            Assert.Equal(-1, Util.IOCTL(7, 1, 2, new byte[4], new byte[4], new uint[2]));
            Util.FlushExtendedWeakReferences();
            RENVABEX.IO.Storage.ExtendedWeakReferences.Flush();
        }
    }
}

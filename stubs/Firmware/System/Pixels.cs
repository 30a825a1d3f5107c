// Firmware stand-in for the natives of RENVABEX.Utilities.Bitmaps (010), and the board's one conversion of
// 5-6-5 pixels into the other pixel formats and into a .bmp file, which Util's natives (007) use too.
using System;
using System.Buffers.Binary;
using Microsoft.SPOT;

namespace Firmware
{
    internal static class Pixels
    {
        /// <summary>
        /// Converts the pixels into the format numbered as in Util.BPP_Type and Bitmaps.BitsPerPixel:
        /// 0 one bit a pixel (first pixel in the high bit), set where the pixel is at least half bright;
        /// 1 3-3-2; 2, 3, 4 the red, green or blue channel; 5 to 8 5-6-5 as RGB or BGR, big or little endian.
        /// </summary>
        internal static void Convert(ushort[] pixels, byte[] output, int format)
        {
            if (format < 0 || format > 8) throw new ArgumentException("Invalid bpp.");
            for (int i = 0; i < pixels.Length; i++)
            {
                int p = pixels[i];
                int r = p >> 11, g = (p >> 5) & 0x3F, b = p & 0x1F;
                switch (format)
                {
                    case 0:
                        if ((i & 7) == 0) output[i >> 3] = 0;
                        if (2 * (Red8(p) + Green8(p) + Blue8(p)) >= 3 * 255) output[i >> 3] |= (byte)(0x80 >> (i & 7));
                        break;
                    case 1: output[i] = (byte)(((r >> 2) << 5) | ((g >> 3) << 2) | (b >> 3)); break;
                    case 2: output[i] = Red8(p); break;
                    case 3: output[i] = Green8(p); break;
                    case 4: output[i] = Blue8(p); break;
                    default:
                        ushort value = format <= 6 ? (ushort)p : (ushort)((b << 11) | (g << 5) | r);
                        if (format == 5 || format == 7) BinaryPrimitives.WriteUInt16BigEndian(new Span<byte>(output, 2 * i, 2), value);
                        else BinaryPrimitives.WriteUInt16LittleEndian(new Span<byte>(output, 2 * i, 2), value);
                        break;
                }
            }
        }

        /// <summary>Writes a 24-bit .bmp file: the 54-byte header, then the rows bottom up, each pixel blue, green, red.</summary>
        internal static void ToBmpFile(ushort[] pixels, int width, int height, byte[] file)
        {
            int imageSize = width * height * 3;
            Array.Clear(file, 0, 54);
            file[0] = (byte)'B';
            file[1] = (byte)'M';
            BinaryPrimitives.WriteInt32LittleEndian(new Span<byte>(file, 2, 4), 54 + imageSize);
            BinaryPrimitives.WriteInt32LittleEndian(new Span<byte>(file, 10, 4), 54);
            BinaryPrimitives.WriteInt32LittleEndian(new Span<byte>(file, 14, 4), 40);
            BinaryPrimitives.WriteInt32LittleEndian(new Span<byte>(file, 18, 4), width);
            BinaryPrimitives.WriteInt32LittleEndian(new Span<byte>(file, 22, 4), height);
            BinaryPrimitives.WriteInt16LittleEndian(new Span<byte>(file, 26, 2), 1);
            BinaryPrimitives.WriteInt16LittleEndian(new Span<byte>(file, 28, 2), 24);
            BinaryPrimitives.WriteInt32LittleEndian(new Span<byte>(file, 34, 4), imageSize);
            int at = 54;
            for (int y = height - 1; y >= 0; y--)
            {
                for (int x = 0; x < width; x++)
                {
                    int p = pixels[y * width + x];
                    file[at++] = Blue8(p);
                    file[at++] = Green8(p);
                    file[at++] = Red8(p);
                }
            }
        }

        /// <summary>The raw pixel buffer of the board: each 5-6-5 pixel little-endian, row by row.</summary>
        internal static ushort[] FromBytes(byte[] buffer)
        {
            ushort[] pixels = new ushort[buffer.Length / 2];
            for (int i = 0; i < pixels.Length; i++)
            {
                pixels[i] = BinaryPrimitives.ReadUInt16LittleEndian(new ReadOnlySpan<byte>(buffer, 2 * i, 2));
            }
            return pixels;
        }

        private static byte Red8(int p)
        {
            int r = p >> 11;
            return (byte)((r << 3) | (r >> 2));
        }

        private static byte Green8(int p)
        {
            int g = (p >> 5) & 0x3F;
            return (byte)((g << 2) | (g >> 4));
        }

        private static byte Blue8(int p)
        {
            int b = p & 0x1F;
            return (byte)((b << 3) | (b >> 2));
        }
    }

    public static class RENVABEX_Utilities_Bitmaps
    {
        internal static void NativeConvert(Bitmap bitmap, byte[] outputBuffer, RENVABEX.Utilities.Bitmaps.BitsPerPixel bpp)
        {
            Pixels.Convert(bitmap.Pixels, outputBuffer, (int)bpp);
        }

        internal static void NativeConvertToFile(Bitmap bitmap, byte[] outputFileBuffer)
        {
            Pixels.ToBmpFile(bitmap.Pixels, bitmap.Width, bitmap.Height, outputFileBuffer);
        }

        internal static void NativeGetBuffer(Bitmap source, byte[] destination)
        {
            for (int i = 0; i < source.Pixels.Length; i++)
            {
                BinaryPrimitives.WriteUInt16LittleEndian(new Span<byte>(destination, 2 * i, 2), source.Pixels[i]);
            }
        }

        internal static void NativeSetBuffer(Bitmap destination, byte[] source)
        {
            Array.Copy(Pixels.FromBytes(source), destination.Pixels, destination.Pixels.Length);
        }

        internal static void NativeGetBuffer(Bitmap source, ushort[] destination)
        {
            Array.Copy(source.Pixels, destination, source.Pixels.Length);
        }

        internal static void NativeSetBuffer(Bitmap destination, ushort[] source)
        {
            Array.Copy(source, destination.Pixels, destination.Pixels.Length);
        }
    }
}

using System;
using System.Runtime.CompilerServices;
using Microsoft.SPOT;

namespace RENVABEX.Utilities
{
    /// <summary>
    /// Bitmap pixel conversion and raw buffer access. Every method checks buffer sizes here, before
    /// native code writes to the buffer.
    /// </summary>
    public static class Bitmaps
    {
        /// <summary>
        /// The Bit per pixel mode that will be used when converting.
        /// </summary>
        public enum BitsPerPixel : byte
        {
            BPP1_x128 = 0,
            BPP8_RGB,
            BPP8_RED,
            BPP8_GREEN,
            BPP8_BLUE,
            BPP16_RGB_BE,
            BPP16_RGB_LE,
            BPP16_BGR_BE,
            BPP16_BGR_LE
        }

        [MethodImpl(MethodImplOptions.InternalCall)]
        private static extern void NativeConvert(
            Bitmap bitmap,
            byte[] outputBuffer,
            BitsPerPixel bpp);

        [MethodImpl(MethodImplOptions.InternalCall)]
        private static extern void NativeConvertToFile(Bitmap bitmap, byte[] outputFileBuffer);
        [MethodImpl(MethodImplOptions.InternalCall)]
        private static extern void NativeGetBuffer(Bitmap source, byte[] destination);

        [MethodImpl(MethodImplOptions.InternalCall)]
        private static extern void NativeSetBuffer(Bitmap destination, byte[] source);

        [MethodImpl(MethodImplOptions.InternalCall)]
        private static extern void NativeGetBuffer(Bitmap source, ushort[] destination);

        [MethodImpl(MethodImplOptions.InternalCall)]
        private static extern void NativeSetBuffer(Bitmap destination, ushort[] source);

        /// <summary>
        /// Get the buffer size required for a conversion.
        /// </summary>
        /// <param name="bitmap">Bitmap that will be converted.</param>
        /// <param name="bpp">The bpp mode that will be used.</param>
        /// <returns>Required length in bytes.</returns>
        public static int RequiredBufferSize(Bitmap bitmap, BitsPerPixel bpp)
        {
            if (bitmap == null) throw new ArgumentNullException("bitmap");
            // This is the size of the 16-bit source, 2 bytes per pixel. For example, 320x240 gives
            // 153600 bytes.
            var sourceLength = bitmap.Height * bitmap.Width * 2;

            switch (bpp)
            {
                // 1 bit per pixel: 153600 / 16 = 9600 bytes for 320x240.
                case BitsPerPixel.BPP1_x128: return sourceLength / 16;
                // The 8-bit formats use 1 byte per pixel, which is half the 16-bit size.
                case BitsPerPixel.BPP8_RED: return sourceLength / 2;
                case BitsPerPixel.BPP8_GREEN: return sourceLength / 2;
                case BitsPerPixel.BPP8_BLUE: return sourceLength / 2;
                case BitsPerPixel.BPP8_RGB: return sourceLength / 2;
                case BitsPerPixel.BPP16_RGB_BE: return sourceLength;
                case BitsPerPixel.BPP16_RGB_LE: return sourceLength;
                case BitsPerPixel.BPP16_BGR_BE: return sourceLength;
                case BitsPerPixel.BPP16_BGR_LE: return sourceLength;
            }
            throw new ArgumentException("Invalid bpp provided.", "bpp");
        }


        /// <summary>
        /// Used to convert an existing bitmap to a memory stream that gets formatted to a different format.
        /// </summary>
        /// <param name="bitmap">Bitmap width and height must be a multiple of 8.</param>
        /// <param name="bpp">BPP1 (Monochrome bitmap) , BPPXRGB(24 bit no transparency).</param>
        /// <returns>A new byte array of the converted bitmap.</returns>
        public static byte[] Convert(Bitmap bitmap, BitsPerPixel bpp)
        {
            if (bitmap == null) throw new ArgumentNullException("bitmap");
            var ret = new byte[RequiredBufferSize(bitmap, bpp)];
            Convert(bitmap, bpp, ret);

            return ret;
        }

        /// <summary>
        /// Used to convert an existing bitmap to a memory stream that gets formatted to a different format.
        /// </summary>
        /// <param name="bitmap">Width and height must be a multiple of 8.</param>
        /// <param name="bpp">BPP1 (Monochrome bitmap) , BPPXRGB(24 bit no transparency).</param>
        public static void Convert(Bitmap bitmap, BitsPerPixel bpp, byte[] outputBuffer)
        {
            if (bitmap == null) throw new ArgumentNullException("bitmap");
            if (outputBuffer == null) throw new ArgumentNullException("outputBuffer");
            // The length must match exactly; a larger buffer is also rejected, even though the
            // message says too small.
            if (outputBuffer.Length != RequiredBufferSize(bitmap, bpp)) throw new ArgumentOutOfRangeException("outputBuffer", "outputBuffer is too small. Call RequiredBufferSize to determine how large it must be");

            NativeConvert(bitmap, outputBuffer, bpp);
        }

        /// <summary>
        /// Used to convert an existing bitmap to a file that will be readable by PC programs. 
        /// NOTE: The file is in ARGB format. And since PC do not support 16-bit XRGB src bitmaps, the bmp should be 24bit+ to start with.
        /// </summary>
        /// <param name="bitmap">The bitmap to convert.</param>
        /// <returns>A new byte array of the converted bitmap.</returns>
        public static byte[] ConvertToFile(Bitmap bitmap)
        {
            if (bitmap == null) throw new ArgumentNullException("bitmap");

            // Size is header size of .bmp file is 54 bytes.
            var ret = new byte[bitmap.Width * bitmap.Height  * 3 + 54];
            ConvertToFile(bitmap, ret);

            return ret;
        }

        /// <summary>
        /// Used to convert an existing bitmap to a file that will be readable by PC programs. 
        /// NOTE: The file is in ARGB format. And since PC do not support 16-bit XRGB src bitmaps, the bmp should be 24bit+ to start with.
        /// </summary>
        /// <param name="bitmap">The bitmap to convert.</param>
        /// <param name="outputBuffer">Provide a byte buffer for the result. Must be of the correct size.</param>
        public static void ConvertToFile(Bitmap bitmap, byte[] outputBuffer)
        {
            if (bitmap == null) throw new ArgumentNullException("bitmap");
            if (outputBuffer == null) throw new ArgumentNullException("outputBuffer");
            // The length must be exact and use the same formula as the allocating overload.
            if (outputBuffer.Length != bitmap.Width * bitmap.Height  * 3 + 54) throw new ArgumentOutOfRangeException("outputBuffer", "outputBuffer must be bitmap.Width * bitmap.Height * 3 + 54 in size");
            NativeConvertToFile(bitmap, outputBuffer);
        }

        /// <summary>
        /// This will copy from the bitmap Byte Format.
        /// </summary>
        /// <param name="bitmap">Bitmap</param>
        /// <param name="buffer">Buffer to copy data to.</param>
        public static void GetBuffer(Bitmap bitmap, byte[] buffer)
        {
            if (bitmap == null) throw new ArgumentNullException("bitmap");
            if (buffer == null) throw new ArgumentNullException("buffer");
            // 2 bytes per pixel, so the length must be exact.
            if (buffer.Length != bitmap.Width * bitmap.Height * 2) throw new ArgumentOutOfRangeException("buffer", "buffer.Length must be 2 * bitmap.Width * bitmap.Height.");

            NativeGetBuffer(bitmap, buffer);
        }

        /// <summary>
        /// This will copy from the bitmap.
        /// </summary>
        /// <param name="bitmap">Bitmap</param>
        /// <param name="buffer">Buffer to copy data to.</param>
        public static void GetBuffer(Bitmap bitmap, ushort[] buffer)
        {
            if (bitmap == null) throw new ArgumentNullException("bitmap");
            if (buffer == null) throw new ArgumentNullException("buffer");
            // One ushort per pixel.
            if (buffer.Length != bitmap.Width * bitmap.Height) throw new ArgumentOutOfRangeException("buffer", "buffer.Length must be bitmap.Width * bitmap.Height.");

            NativeGetBuffer(bitmap, buffer);
        }

        /// <summary>
        /// This will copy to the Bitmap's buffer.
        /// </summary>
        /// <param name="bitmap">Bitmap</param>
        /// <param name="buffer">Buffer to copy data from.</param>
        public static void SetBuffer(Bitmap bitmap, byte[] buffer)
        {
            if (bitmap == null) throw new ArgumentNullException("bitmap");
            if (buffer == null) throw new ArgumentNullException("buffer");
            if (buffer.Length != 2 * bitmap.Width * bitmap.Height) throw new ArgumentOutOfRangeException("buffer", "buffer.Length must be 2 * bitmap.Width * bitmap.Height.");

            NativeSetBuffer(bitmap, buffer);
        }

        /// <summary>
        /// This will copy to the bitmap.
        /// </summary>
        /// <param name="bitmap">Bitmap</param>
        /// <param name="buffer">Buffer to copy data from.</param>
        public static void SetBuffer(Bitmap bitmap, ushort[] buffer)
        {
            if (bitmap == null) throw new ArgumentNullException("bitmap");
            if (buffer == null) throw new ArgumentNullException("buffer");
            if (buffer.Length != bitmap.Width * bitmap.Height) throw new ArgumentOutOfRangeException("buffer", "buffer.Length must be bitmap.Width * bitmap.Height.");

            NativeSetBuffer(bitmap, buffer);
        }
    }
}

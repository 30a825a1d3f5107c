// Firmware stand-in for the natives of RENVABEX.Premium.USBHost.USBH_Webcam (009), and the camera's side:
// its frame sizes and the YUY2 frames it streams, which the host draws into a Bitmap as 5-6-5 pixels.
using System.Reflection;
using Microsoft.SPOT;
using RENVABEX.Premium.USBHost;
using Host = Firmware.RENVABEX_Premium_USBHost_USBHostController;

namespace Firmware
{
    public static class RENVABEX_Premium_USBHost_USBH_Webcam
    {
        /// <summary>The camera's one format, uncompressed YUY2, is its format descriptor 1; its frame sizes count from 1.</summary>
        private const byte FormatIndex = 1;

        private class Camera
        {
            public int[] Sizes = new int[0];
            public int Streaming = -1;
            public byte[] Frame;
            public bool NewImage;
        }

        /// <summary>The frame sizes the camera offers, as width, height pairs.</summary>
        public static void SetFrameSizes(uint id, params int[] widthHeight)
        {
            lock (Host.Sync) Host.State<Camera>(id).Sizes = widthHeight;
        }

        /// <summary>The camera sends a YUY2 frame (Y0 U Y1 V for each two pixels) of the size it streams; it sends none when not streaming.</summary>
        public static void SendFrame(uint id, byte[] yuy2)
        {
            lock (Host.Sync)
            {
                Camera c = Host.State<Camera>(id);
                if (c.Streaming < 0) return;
                if (yuy2.Length != c.Sizes[2 * c.Streaming] * c.Sizes[2 * c.Streaming + 1] * 2) throw new global::System.ArgumentException("not a frame of the streamed size", "yuy2");
                c.Frame = yuy2;
                c.NewImage = true;
            }
        }

        internal static void Init(USBH_Webcam webcam, uint id, byte interaceIndex)
        {
            lock (Host.Sync) Host.State<Camera>(id);
        }

        /// <summary>The driver's state lives with the plugged device and goes when it is unplugged.</summary>
        internal static void Finalize(USBH_Webcam webcam)
        {
        }

        internal static int GetFormatsCount(USBH_Webcam webcam)
        {
            lock (Host.Sync) return Host.State<Camera>(webcam.ID).Sizes.Length / 2;
        }

        internal static void GetFormats_Internal(USBH_Webcam webcam, USBH_Webcam.ImageFormat[] f)
        {
            lock (Host.Sync)
            {
                int[] sizes = Host.State<Camera>(webcam.ID).Sizes;
                for (int i = 0; i < f.Length; i++)
                {
                    Field("Width").SetValue(f[i], sizes[2 * i]);
                    Field("Height").SetValue(f[i], sizes[2 * i + 1]);
                    Field("bFormatIndex").SetValue(f[i], FormatIndex);
                    Field("bFrameIndex").SetValue(f[i], (byte)(i + 1));
                }
            }
        }

        internal static void StartStreaming_Internal(USBH_Webcam webcam, USBH_Webcam.ImageFormat format)
        {
            lock (Host.Sync)
            {
                Camera c = Host.State<Camera>(webcam.ID);
                c.Streaming = (byte)Field("bFrameIndex").GetValue(format) - 1;
                c.Frame = null;
                c.NewImage = false;
            }
        }

        internal static void StopStreaming(USBH_Webcam webcam)
        {
            lock (Host.Sync) Host.State<Camera>(webcam.ID).Streaming = -1;
        }

        internal static bool IsNewImageReady(USBH_Webcam webcam)
        {
            lock (Host.Sync) return Host.State<Camera>(webcam.ID).NewImage;
        }

        /// <summary>Draws the last frame, scaled to width x height, at (xBitmap, yBitmap); what falls outside the bitmap is cut.</summary>
        internal static void DrawImage(USBH_Webcam webcam, Bitmap bitmap, int xBitmap, int yBitmap, int width, int height)
        {
            lock (Host.Sync)
            {
                Camera c = Host.State<Camera>(webcam.ID);
                if (c.Frame == null) return;
                int frameWidth = c.Sizes[2 * c.Streaming], frameHeight = c.Sizes[2 * c.Streaming + 1];
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        int bx = xBitmap + x, by = yBitmap + y;
                        if (bx < 0 || by < 0 || bx >= bitmap.Width || by >= bitmap.Height) continue;
                        int fx = x * frameWidth / width, fy = y * frameHeight / height;
                        int pair = (fy * frameWidth + (fx & ~1)) * 2;
                        bitmap.Pixels[by * bitmap.Width + bx] = Rgb565(c.Frame[pair + (fx & 1) * 2], c.Frame[pair + 1], c.Frame[pair + 3]);
                    }
                }
                c.NewImage = false;
            }
        }

        /// <summary>BT.601 YCbCr (video range) to RGB, packed 5-6-5.</summary>
        private static ushort Rgb565(int y, int u, int v)
        {
            int c = 298 * (y - 16) + 128, d = u - 128, e = v - 128;
            int r = Clamp((c + 409 * e) >> 8), g = Clamp((c - 100 * d - 208 * e) >> 8), b = Clamp((c + 516 * d) >> 8);
            return (ushort)((r >> 3) << 11 | (g >> 2) << 5 | b >> 3);
        }

        private static int Clamp(int value)
        {
            return value < 0 ? 0 : value > 255 ? 255 : value;
        }

        private static FieldInfo Field(string name)
        {
            return typeof(USBH_Webcam.ImageFormat).GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        }
    }
}

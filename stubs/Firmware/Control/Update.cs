// Firmware stand-in for the in-field update natives of RENVABEX.Processor.InFieldUpdate (010) and
// RENVABEX.Premium.System.SystemUpdate (008): images loaded in parts, their CRC, flashing, the reset.
using System.Collections.Generic;
using RENVABEX.Processor;
using RENVABEX.Premium.System;

namespace Firmware
{
    /// <summary>
    /// The board's update area: an image for each type (0x2 firmware, 0x4 application, 0x8
    /// configuration) that Initialize prepared, and the flash that FlashAndReset writes them to.
    /// </summary>
    internal sealed class UpdateArea
    {
        private static readonly uint[] types = { 0x2, 0x4, 0x8 };

        private readonly Dictionary<uint, List<byte>> images = new Dictionary<uint, List<byte>>();
        private readonly Dictionary<uint, byte[]> flash = new Dictionary<uint, byte[]>();

        internal bool Initialize(uint type)
        {
            foreach (uint one in types)
            {
                if ((type & one) != 0) images[one] = new List<byte>();
            }
            return images.Count > 0;
        }

        internal bool Load(uint type, byte[] data, int size)
        {
            List<byte> image;
            if (!images.TryGetValue(type, out image)) return false;
            image.AddRange(new global::System.ArraySegment<byte>(data, 0, size));
            return true;
        }

        /// <summary>The CRC-16-CCITT, from 0xFFFF, of the image of this type loaded so far.</summary>
        internal ushort CalculateCrc16(uint type)
        {
            List<byte> image;
            byte[] data = images.TryGetValue(type, out image) ? image.ToArray() : new byte[0];
            return Checksums.Crc16Ccitt(data, 0, data.Length, 0xFFFF);
        }

        internal bool Abort()
        {
            images.Clear();
            return true;
        }

        /// <summary>Writes the loaded images to flash and resets; with nothing loaded, fails and returns.</summary>
        internal bool FlashAndReset()
        {
            bool flashed = false;
            foreach (KeyValuePair<uint, List<byte>> image in images)
            {
                if (image.Value.Count == 0) continue;
                flash[image.Key] = image.Value.ToArray();
                flashed = true;
            }
            if (!flashed) return false;
            images.Clear();
            throw new BoardResetException("flashed the update");
        }

        internal byte[] ReadFlash(uint type)
        {
            byte[] image;
            return flash.TryGetValue(type, out image) ? (byte[])image.Clone() : null;
        }
    }

    public static class RENVABEX_Processor_InFieldUpdate
    {
        private static readonly UpdateArea area = new UpdateArea();

        /// <summary>The other side: the image of this type in the board's flash, or null.</summary>
        public static byte[] ReadFlash(InFieldUpdate.Types type)
        {
            return area.ReadFlash((uint)type);
        }

        internal static bool NativeInitialize(InFieldUpdate.Types type)
        {
            return area.Initialize((uint)type);
        }

        internal static bool NativeLoad(InFieldUpdate.Types type, byte[] data, int size)
        {
            return area.Load((uint)type, data, size);
        }

        internal static bool NativeFlashAndReset()
        {
            return area.FlashAndReset();
        }

        internal static bool NativeAbort()
        {
            return area.Abort();
        }

        internal static ushort NativeCalculateCRC16(InFieldUpdate.Types type)
        {
            return area.CalculateCrc16((uint)type);
        }
    }

    public static class RENVABEX_Premium_System_SystemUpdate
    {
        private static readonly UpdateArea area = new UpdateArea();

        /// <summary>The other side: the image of this type in the board's flash, or null.</summary>
        public static byte[] ReadFlash(SystemUpdate.SystemUpdateType type)
        {
            return area.ReadFlash((uint)type);
        }

        internal static bool SystemUpdateInitialize(SystemUpdate.SystemUpdateType ifutype)
        {
            return area.Initialize((uint)ifutype);
        }

        internal static bool SystemUpdateLoad(SystemUpdate.SystemUpdateType ifutype, byte[] data, int size)
        {
            return area.Load((uint)ifutype, data, size);
        }

        internal static bool SystemUpdateFlashAndReset()
        {
            return area.FlashAndReset();
        }

        internal static bool SystemUpdateAbort()
        {
            return area.Abort();
        }

        internal static ushort SystemUpdateCalculateCRC16(SystemUpdate.SystemUpdateType ifutype)
        {
            return area.CalculateCrc16((uint)ifutype);
        }
    }
}

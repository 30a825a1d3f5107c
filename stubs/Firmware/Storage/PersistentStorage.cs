// Firmware stand-in for the natives of RENVABEX.Premium.IO.PersistentStorage (005): the storages on the SD
// card slot and on USB mass-storage units, each with its ID and whether its file system is mounted.
using System.Collections.Generic;
using System.Linq;
using RENVABEX.Premium.IO;

namespace Firmware
{
    public static class RENVABEX_Premium_IO_PersistentStorage
    {
        private class Storage
        {
            public string Name;
            public bool Mounted;
        }

        private static readonly object sync = new object();
        private static readonly Dictionary<uint, Storage> storages = new Dictionary<uint, Storage>();
        private static uint lastID;

        /// <summary>The other side: whether a card is in the SD card slot.</summary>
        public static bool CardInserted { get; set; }

        /// <summary>
        /// The other side: whether a storage's file system is mounted, the storage named "SD" or, for a
        /// USB mass-storage unit, "USB:device ID:interface index:logical unit".
        /// </summary>
        public static bool IsMounted(string name)
        {
            lock (sync)
            {
                return storages.Values.Any(s => s.Name == name && s.Mounted);
            }
        }

        /// <summary>The name of the storage with this ID, or null when there is none.</summary>
        internal static string NameOf(uint id)
        {
            Storage storage;
            lock (sync)
            {
                return storages.TryGetValue(id, out storage) ? storage.Name : null;
            }
        }

        private static void Add(PersistentStorage ps, string name)
        {
            lock (sync)
            {
                ps.ID = ++lastID;
                storages[ps.ID] = new Storage { Name = name };
            }
        }

        private static Storage Find(PersistentStorage ps)
        {
            Storage storage;
            lock (sync)
            {
                if (!storages.TryGetValue(ps.ID, out storage)) throw new global::System.ObjectDisposedException("PersistentStorage");
            }
            return storage;
        }

        internal static bool DetectSDCard()
        {
            return CardInserted;
        }

        internal static void _ctor(PersistentStorage ps, string DeviceID)
        {
            if (DeviceID != "SD") throw new global::System.ArgumentException("No storage device " + DeviceID);
            Add(ps, DeviceID);
        }

        internal static void PersistentStorage_Helper(PersistentStorage ps, uint USBH_Device_ID, byte USBH_Device_INTERFACE_INDEX, byte massStorageLogicalUnit)
        {
            Add(ps, "USB:" + USBH_Device_ID + ":" + USBH_Device_INTERFACE_INDEX + ":" + massStorageLogicalUnit);
        }

        internal static void MountFileSystem(PersistentStorage ps)
        {
            Storage storage = Find(ps);
            if (storage.Name == "SD" && !CardInserted) throw new global::System.InvalidOperationException("No SD card is inserted.");
            storage.Mounted = true;
        }

        internal static void UnmountFileSystem(PersistentStorage ps)
        {
            Find(ps).Mounted = false;
        }

        /// <summary>Releases the storage, its file system with it.</summary>
        internal static void Dispose(PersistentStorage ps)
        {
            lock (sync)
            {
                storages.Remove(ps.ID);
            }
        }

        internal static void Finalize(PersistentStorage ps)
        {
            Dispose(ps);
        }
    }
}

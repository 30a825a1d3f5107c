// Firmware stand-in for the natives of RENVABEX.Premium.USBClient.USBC_MassStorage (002): the logical units
// that the PC on the USB client port sees, each with its storage, names and whether it is enabled.
namespace Firmware
{
    public static class RENVABEX_Premium_USBClient_USBC_MassStorage
    {
        private const byte MaxLun = 2;

        /// <summary>A logical unit as the PC sees it.</summary>
        public class Lun
        {
            /// <summary>The name of the attached storage (see RENVABEX_Premium_IO_PersistentStorage.IsMounted), null when none is.</summary>
            public string Storage;
            public string Vendor;
            public string Product;
            public bool Enabled;
        }

        private static readonly Lun[] luns = { new Lun(), new Lun() };

        /// <summary>The other side: what the PC sees of a logical unit.</summary>
        public static Lun SeenLun(byte lunIndex)
        {
            return luns[lunIndex];
        }

        internal static void EnableLun(RENVABEX.Premium.USBClient.USBC_MassStorage ms, byte lunIndex)
        {
            luns[lunIndex].Enabled = true;
        }

        internal static void DisableLun(RENVABEX.Premium.USBClient.USBC_MassStorage ms, byte lunIndex)
        {
            luns[lunIndex].Enabled = false;
        }

        internal static void AttachLun_Helper(byte lunIndex, uint psID, string vendor, string product)
        {
            string storage = RENVABEX_Premium_IO_PersistentStorage.NameOf(psID);
            if (storage == null) throw new global::System.ObjectDisposedException("PersistentStorage");
            luns[lunIndex] = new Lun { Storage = storage, Vendor = vendor, Product = product };
        }

        internal static byte get_MaxSupportedLun(RENVABEX.Premium.USBClient.USBC_MassStorage ms)
        {
            return MaxLun;
        }
    }
}

// Firmware stand-in for the natives of RENVABEX.Premium.USBHost.USBH_Printer (009), and the printer's
// side: the data it has taken in and its port status.
using System.Collections.Generic;
using RENVABEX.Premium.USBHost;
using Host = Firmware.RENVABEX_Premium_USBHost_USBHostController;

namespace Firmware
{
    public static class RENVABEX_Premium_USBHost_USBH_Printer
    {
        private class Printer
        {
            public readonly List<byte> Buffer = new List<byte>();
            public USBH_PrinterStatus Status = USBH_PrinterStatus.NoError | USBH_PrinterStatus.Selected;
        }

        /// <summary>The printer prints what the host sent it and not yet printed, and returns it.</summary>
        public static byte[] Print(uint id)
        {
            lock (Host.Sync)
            {
                Printer p = Host.State<Printer>(id);
                byte[] data = p.Buffer.ToArray();
                p.Buffer.Clear();
                return data;
            }
        }

        public static void SetStatus(uint id, USBH_PrinterStatus status)
        {
            lock (Host.Sync) Host.State<Printer>(id).Status = status;
        }

        internal static void Init(USBH_Printer printer, uint id, byte interaceIndex)
        {
            lock (Host.Sync) Host.State<Printer>(id);
        }

        /// <summary>The driver's state lives with the plugged device and goes when it is unplugged.</summary>
        internal static void Finalize(USBH_Printer printer)
        {
        }

        internal static USBH_PrinterStatus GetStatus(USBH_Printer printer)
        {
            lock (Host.Sync) return Host.State<Printer>(printer.ID).Status;
        }

        /// <summary>The printer class's soft reset: the printer drops the data it has not printed.</summary>
        internal static void Reset(USBH_Printer printer)
        {
            lock (Host.Sync) Host.State<Printer>(printer.ID).Buffer.Clear();
        }

        internal static int SendData_Helper(USBH_Printer printer, byte[] buffer, int offset, int count)
        {
            lock (Host.Sync)
            {
                Printer p = Host.State<Printer>(printer.ID);
                for (int i = 0; i < count; i++) p.Buffer.Add(buffer[offset + i]);
                return count;
            }
        }
    }
}

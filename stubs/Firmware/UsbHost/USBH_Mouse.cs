// Firmware stand-in for the natives of RENVABEX.Premium.USBHost.USBH_Mouse (009), and the mouse's side:
// the reports it sends. The host moves the cursor by each report's deltas times the scale, within bounds.
using System.Collections.Generic;
using RENVABEX.Premium.USBHost;
using Host = Firmware.RENVABEX_Premium_USBHost_USBHostController;

namespace Firmware
{
    public static class RENVABEX_Premium_USBHost_USBH_Mouse
    {
        private class Mouse
        {
            public readonly Queue<int[]> Reports = new Queue<int[]>();
            public double X, Y, Scale = 1;
            public int MinX = int.MinValue, MaxX = int.MaxValue, MinY = int.MinValue, MaxY = int.MaxValue;
            public uint Buttons;
        }

        /// <summary>The mouse sends a report: moves, wheel and the buttons held (bit 0 left, 1 right, 2 middle, 3 and 4 X1, X2).</summary>
        public static void Report(uint id, int dx, int dy, int wheel, byte buttons)
        {
            lock (Host.Sync) Host.State<Mouse>(id).Reports.Enqueue(new int[] { dx, dy, wheel, buttons });
        }

        internal static void MouseInit(USBH_Mouse mouse, uint id, byte INTERFACE_INDEX)
        {
            lock (Host.Sync) Host.State<Mouse>(id);
        }

        /// <summary>The driver's state lives with the plugged device and goes when it is unplugged.</summary>
        internal static void Finalize(USBH_Mouse mouse)
        {
        }

        internal static void Scale(USBH_Mouse mouse, float value)
        {
            lock (Host.Sync) Host.State<Mouse>(mouse.ID).Scale = value;
        }

        internal static void SetCursorBounds(USBH_Mouse mouse, int minX, int maxX, int minY, int maxY)
        {
            lock (Host.Sync)
            {
                Mouse m = Host.State<Mouse>(mouse.ID);
                m.MinX = minX;
                m.MaxX = maxX;
                m.MinY = minY;
                m.MaxY = maxY;
                MoveTo(m, m.X, m.Y);
            }
        }

        internal static void SetCursor(USBH_Mouse mouse, int X, int Y)
        {
            lock (Host.Sync) MoveTo(Host.State<Mouse>(mouse.ID), X, Y);
        }

        internal static bool Process(USBH_Mouse mouse, out int dx, out int dy, out int dw, out int cx, out int cy, out uint bt)
        {
            lock (Host.Sync)
            {
                Mouse m = Host.Poll<Mouse>(mouse.ID);
                dx = dy = dw = cx = cy = 0;
                bt = 0;
                if (m == null) return false;
                bool report = m.Reports.Count > 0;
                if (report)
                {
                    int[] r = m.Reports.Dequeue();
                    dx = r[0];
                    dy = r[1];
                    dw = r[2];
                    m.Buttons = (uint)r[3];
                    MoveTo(m, m.X + dx * m.Scale, m.Y + dy * m.Scale);
                }
                cx = (int)m.X;
                cy = (int)m.Y;
                bt = m.Buttons;
                return report;
            }
        }

        private static void MoveTo(Mouse m, double x, double y)
        {
            m.X = global::System.Math.Min(global::System.Math.Max(x, m.MinX), m.MaxX);
            m.Y = global::System.Math.Min(global::System.Math.Max(y, m.MinY), m.MaxY);
        }
    }
}

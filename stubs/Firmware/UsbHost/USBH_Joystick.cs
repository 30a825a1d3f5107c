// Firmware stand-in for the natives of RENVABEX.Premium.USBHost.USBH_Joystick (009), and the joystick's
// side: its reports, 8-bit axes that the host maps onto each axis pair's cursor bounds.
using System.Collections.Generic;
using RENVABEX.Premium.USBHost;
using Host = Firmware.RENVABEX_Premium_USBHost_USBHostController;

namespace Firmware
{
    public static class RENVABEX_Premium_USBHost_USBH_Joystick
    {
        private const int AxisMax = 255;

        private class Joystick
        {
            public readonly Queue<uint[]> Reports = new Queue<uint[]>();
            public uint[] Last = { 0, 0, 0, 0, (uint)USBH_JoystickHatSwitch.Direction_None, 0 };
            public int[] Bounds = { 0, AxisMax, 0, AxisMax }, Bounds2 = { 0, AxisMax, 0, AxisMax };
        }

        /// <summary>The joystick sends a report: both axis pairs (0 to 255), the hat switch and the buttons held (bit n, button n).</summary>
        public static void Report(uint id, byte x, byte y, byte x2, byte y2, USBH_JoystickHatSwitch hat, uint buttons)
        {
            lock (Host.Sync)
            {
                Joystick j = Host.State<Joystick>(id);
                j.Last = new uint[] { x, y, x2, y2, (uint)hat, buttons };
                j.Reports.Enqueue(j.Last);
            }
        }

        /// <summary>A stand-in joystick has both axis pairs, the hat switch and the buttons.</summary>
        internal static void Init(USBH_Joystick joystick, uint id, byte interfaceIndex)
        {
            lock (Host.Sync) Host.State<Joystick>(id);
            typeof(USBH_Joystick).GetField("Capabilities").SetValue(joystick, USBH_JoystickCapabilities.Axis_X | USBH_JoystickCapabilities.Axis_Y
                | USBH_JoystickCapabilities.Axis_X2 | USBH_JoystickCapabilities.Axis_Y2 | USBH_JoystickCapabilities.HatSwitch | USBH_JoystickCapabilities.Buttons);
        }

        /// <summary>The driver's state lives with the plugged device and goes when it is unplugged.</summary>
        internal static void Finalize(USBH_Joystick joystick)
        {
        }

        internal static USBH_JoystickButtonState GetButtonState(USBH_Joystick joystick, int buttonNumber)
        {
            lock (Host.Sync)
                return (Host.State<Joystick>(joystick.ID).Last[5] & 1u << buttonNumber) != 0
                    ? USBH_JoystickButtonState.Pressed : USBH_JoystickButtonState.Released;
        }

        internal static void SetCursorBounds(USBH_Joystick joystick, int minX, int maxX, int minY, int maxY)
        {
            lock (Host.Sync) Host.State<Joystick>(joystick.ID).Bounds = new int[] { minX, maxX, minY, maxY };
        }

        internal static void SetCursor2Bounds(USBH_Joystick joystick, int minX, int maxX, int minY, int maxY)
        {
            lock (Host.Sync) Host.State<Joystick>(joystick.ID).Bounds2 = new int[] { minX, maxX, minY, maxY };
        }

        internal static bool Process(USBH_Joystick joystick, out int cx, out int cy, out int cx2, out int cy2, out byte hs, out uint bt)
        {
            lock (Host.Sync)
            {
                Joystick j = Host.Poll<Joystick>(joystick.ID);
                cx = cy = cx2 = cy2 = 0;
                hs = 0;
                bt = 0;
                if (j == null || j.Reports.Count == 0) return false;
                uint[] r = j.Reports.Dequeue();
                cx = Map(r[0], j.Bounds[0], j.Bounds[1]);
                cy = Map(r[1], j.Bounds[2], j.Bounds[3]);
                cx2 = Map(r[2], j.Bounds2[0], j.Bounds2[1]);
                cy2 = Map(r[3], j.Bounds2[2], j.Bounds2[3]);
                hs = (byte)r[4];
                bt = r[5];
                return true;
            }
        }

        private static int Map(uint axis, int min, int max)
        {
            return (int)(min + (long)axis * ((long)max - min) / AxisMax);
        }
    }
}

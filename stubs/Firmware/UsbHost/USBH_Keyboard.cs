// Firmware stand-in for the natives of RENVABEX.Premium.USBHost.USBH_Keyboard (009), and the keyboard's
// side: its boot reports, which the host turns into key transitions with their ASCII (US layout).
using System.Collections.Generic;
using RENVABEX.Premium.USBHost;
using Host = Firmware.RENVABEX_Premium_USBHost_USBHostController;

namespace Firmware
{
    public static class RENVABEX_Premium_USBHost_USBH_Keyboard
    {
        private const byte FirstModifier = (byte)USBH_Key.LeftCtrl;
        private const byte ShiftBits = 1 << ((byte)USBH_Key.LeftShift - FirstModifier) | 1 << ((byte)USBH_Key.RightShift - FirstModifier);

        private class Keyboard
        {
            public readonly Queue<byte[]> Transitions = new Queue<byte[]>();
            public byte Modifiers;
            public byte[] Keys = new byte[0];
        }

        /// <summary>
        /// The keyboard sends a boot report: the modifier bits (Ctrl, Shift, Alt, GUI; left, then right) and
        /// the keys held. A pressed key's character takes this report's Shift, a released key's the last one's.
        /// </summary>
        public static void Report(uint id, byte modifiers, params byte[] keys)
        {
            lock (Host.Sync)
            {
                Keyboard k = Host.State<Keyboard>(id);
                bool wasShift = (k.Modifiers & ShiftBits) != 0, shift = (modifiers & ShiftBits) != 0;
                for (int i = 0; i < 8; i++)
                {
                    int bit = 1 << i;
                    if ((k.Modifiers & bit) != (modifiers & bit))
                        k.Transitions.Enqueue(new byte[] { (byte)(FirstModifier + i), 0, (byte)((modifiers & bit) != 0 ? USBH_KeyState.Down : USBH_KeyState.Up) });
                }
                foreach (byte key in k.Keys)
                    if (global::System.Array.IndexOf(keys, key) < 0)
                        k.Transitions.Enqueue(new byte[] { key, (byte)Ascii(key, wasShift), (byte)USBH_KeyState.Up });
                foreach (byte key in keys)
                    if (global::System.Array.IndexOf(k.Keys, key) < 0)
                        k.Transitions.Enqueue(new byte[] { key, (byte)Ascii(key, shift), (byte)USBH_KeyState.Down });
                k.Modifiers = modifiers;
                k.Keys = (byte[])keys.Clone();
            }
        }

        internal static void Init(USBH_Keyboard keyboard, uint id, byte interfaceIndex)
        {
            lock (Host.Sync) Host.State<Keyboard>(id);
        }

        /// <summary>The driver's state lives with the plugged device and goes when it is unplugged.</summary>
        internal static void Finalize(USBH_Keyboard keyboard)
        {
        }

        internal static USBH_KeyState GetKeyState(USBH_Keyboard keyboard, USBH_Key key)
        {
            lock (Host.Sync)
            {
                Keyboard k = Host.State<Keyboard>(keyboard.ID);
                bool down = (byte)key >= FirstModifier
                    ? (k.Modifiers & 1 << ((byte)key - FirstModifier)) != 0
                    : global::System.Array.IndexOf(k.Keys, (byte)key) >= 0;
                return down ? USBH_KeyState.Down : USBH_KeyState.Up;
            }
        }

        internal static bool Process(USBH_Keyboard keyboard, out byte key, out char keyAscii, out byte state)
        {
            lock (Host.Sync)
            {
                Keyboard k = Host.Poll<Keyboard>(keyboard.ID);
                key = state = 0;
                keyAscii = '\0';
                if (k == null || k.Transitions.Count == 0) return false;
                byte[] t = k.Transitions.Dequeue();
                key = t[0];
                keyAscii = (char)t[1];
                state = t[2];
                return true;
            }
        }

        /// <summary>The ASCII character of a key of the HID keyboard page, 0 for none.</summary>
        private static char Ascii(byte key, bool shift)
        {
            if (key >= (byte)USBH_Key.A && key <= (byte)USBH_Key.Z) return (char)((shift ? 'A' : 'a') + key - (byte)USBH_Key.A);
            if (key >= (byte)USBH_Key.D1 && key <= (byte)USBH_Key.D0) return (shift ? "!@#$%^&*()" : "1234567890")[key - (byte)USBH_Key.D1];
            switch ((USBH_Key)key)
            {
                case USBH_Key.Enter: return '\r';
                case USBH_Key.Escape: return '\x1B';
                case USBH_Key.Backspace: return '\b';
                case USBH_Key.Tab: return '\t';
                case USBH_Key.Space: return ' ';
            }
            return '\0';
        }
    }
}

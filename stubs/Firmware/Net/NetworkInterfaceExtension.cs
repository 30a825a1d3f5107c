// Firmware stand-in for the natives of RENVABEX.Premium.Net.NetworkInterfaceExtension (006): the
// networking stack's interfaces (open, activated, the default one, their MAC addresses) and its events.
using Microsoft.SPOT;

namespace Firmware
{
    public static class RENVABEX_Premium_Net_NetworkInterfaceExtension
    {
        private const uint AvailabilityChanged = 1;
        private const uint AddressChanged = 2;

        private static readonly object sync = new object();
        private static int open;
        private static int activated;
        private static int defaultInterface = -1;
        private static readonly byte[][] macAddresses = new byte[8][];

        /// <summary>The interface that the stack sends through, -1 for none.</summary>
        public static int DefaultInterface
        {
            get { lock (sync) return defaultInterface; }
        }

        /// <summary>The MAC address that the interface of the index sends with, null before one is set.</summary>
        public static byte[] MacAddress(int index)
        {
            lock (sync) return macAddresses[index] == null ? null : (byte[])macAddresses[index].Clone();
        }

        /// <summary>The interface of the index gets a new address (as from a DHCP server).</summary>
        public static void ChangeAddress(int index)
        {
            Post(index, AddressChanged, false);
        }

        /// <summary>
        /// Posts a network event of the interface, as its driver does while the interface is open:
        /// data1 = event type | flags &lt;&lt; 16, the flags being the availability bit and the index bit.
        /// </summary>
        internal static void PostAvailability(int index, bool available)
        {
            Post(index, AvailabilityChanged, available);
        }

        private static void Post(int index, uint type, bool available)
        {
            lock (sync)
            {
                if ((open & (1 << index)) == 0) return;
            }
            uint flags = (available ? 1u : 0u) | (1u << (index + 1));
            EventSink.Post(EventCategory.Network, type | flags << 16, 0);
        }

        internal static bool IsActivated_Helper(int index)
        {
            lock (sync) return (activated & (1 << index)) != 0;
        }

        internal static void Activate_Helper(int index)
        {
            lock (sync) activated |= 1 << index;
        }

        internal static void SetDefaultInterface_Helper(int index)
        {
            lock (sync) defaultInterface = index;
        }

        internal static void Open_Helper(int index)
        {
            lock (sync) open |= 1 << index;
        }

        internal static void Close_Helper(int index)
        {
            lock (sync) open &= ~(1 << index);
        }

        internal static void Deactivate_Helper(int index)
        {
            lock (sync) activated &= ~(1 << index);
        }

        internal static byte GetActivatedInterfaces_helper()
        {
            lock (sync) return (byte)activated;
        }

        internal static void UpdateMacAddress_Helper(int index, byte[] macAddress)
        {
            byte[] copy = (byte[])macAddress.Clone();
            lock (sync) macAddresses[index] = copy;
        }
    }
}

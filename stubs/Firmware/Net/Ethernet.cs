// Firmware stand-in for the natives of RENVABEX.Premium.Net.EthernetBuiltIn and EthernetENC28J60
// (006): the cable of each Ethernet port, which the other side plugs and pulls.
namespace Firmware
{
    public static class RENVABEX_Premium_Net_EthernetBuiltIn
    {
        private static volatile bool cable;

        /// <summary>Plugs (true) or pulls (false) the cable of the built-in port, interface 0.</summary>
        public static void Cable(bool plugged)
        {
            cable = plugged;
            RENVABEX_Premium_Net_NetworkInterfaceExtension.PostAvailability(0, plugged);
        }

        internal static bool IsCableConnected_Helper()
        {
            return cable;
        }
    }

    public static class RENVABEX_Premium_Net_EthernetENC28J60
    {
        private static volatile bool cable;

        /// <summary>Plugs (true) or pulls (false) the cable of the ENC28J60 port, interface 1.</summary>
        public static void Cable(bool plugged)
        {
            cable = plugged;
            RENVABEX_Premium_Net_NetworkInterfaceExtension.PostAvailability(1, plugged);
        }

        /// <summary>The SPI wiring of the chip: the stand-in has no bus to set up.</summary>
        internal static void SetHalConfig_Helper(int spi, int CS, int ExtInt, int clockRateKhz)
        {
        }

        internal static bool IsCableConnected_Helper()
        {
            return cable;
        }
    }
}

// Firmware stand-in for the natives of RENVABEX.Premium.USBClient.USBC_Debug (002): the name and the fixed
// endpoints of the board's debug interface on the USB client port.
namespace Firmware
{
    public static class RENVABEX_Premium_USBClient_USBC_Debug
    {
        internal static string GetDeviceName()
        {
            return "RENVABEX G400";
        }

        /// <summary>The debug interface writes to the PC on endpoint 1 and reads from it on endpoint 2.</summary>
        internal static void GetDebugEPs(out byte writeEPNumber, out byte readEPNumber)
        {
            writeEPNumber = 1;
            readEPNumber = 2;
        }
    }
}

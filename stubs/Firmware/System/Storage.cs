// Firmware stand-in for the native of RENVABEX.IO.Storage.ExtendedWeakReferences (010): the same flush as
// Util.FlushExtendedWeakReferences (007).
namespace Firmware
{
    public static class RENVABEX_IO_Storage_ExtendedWeakReferences
    {
        internal static void Flush()
        {
            RENVABEX_Premium_System_Util.FlushExtendedWeakReferences();
        }
    }
}

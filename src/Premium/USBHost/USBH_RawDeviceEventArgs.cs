using System.Runtime.CompilerServices;
using RENVABEX.Premium.System;

namespace RENVABEX.Premium.USBHost
{
    /// <summary>Provides data for the USBH_RawDevice.DataAvailable and USBH_RawDevice.DataWritten events.</summary>
    public class USBH_RawDeviceEventArgs {
    }
}

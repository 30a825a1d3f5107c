using RENVABEX.Premium.System;

namespace RENVABEX.Premium.USBHost
{
    /// <summary>
    /// The InternalEvent IDs that USBHostController registers for. A connected device raises its
    /// own ID, which is at or above DeviceConnected.
    /// </summary>
    internal enum InternalEventID : uint
    {
        DeviceConnected = InternalEvent.EVENT_USBH_CONNECTED,
        DeviceDisconnected = InternalEvent.EVENT_USBH_DISCONNECTED,
        DeviceBadConnection = InternalEvent.EVENT_USBH_BAD,
    }
}

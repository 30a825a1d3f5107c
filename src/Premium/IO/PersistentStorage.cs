/*
 * Wraps a storage device opened either from a string device ID or from a USB device, with
 * construction, mounting, disposal and finalization carried out by the runtime; the USB
 * constructors only forward the device's ID, interface index and logical unit number to a runtime
 * helper.
 */
namespace RENVABEX.Premium.IO
{
    using global::System;
    using global::System.Runtime.CompilerServices;
    using RENVABEX.Premium.System;
    
    public class PersistentStorage : IDisposable
    {
        internal uint ID;
        private byte disposed;
        
        /// <summary>
        /// These extern members have no managed body; InternalCall makes the runtime supply their
        /// implementation.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        public static extern bool DetectSDCard();
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern void Dispose();
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern PersistentStorage(string DeviceID);
        [MethodImpl(MethodImplOptions.InternalCall)]
        extern ~PersistentStorage();
        [MethodImpl(MethodImplOptions.InternalCall)]
        private extern void PersistentStorage_Helper(uint USBH_Device_ID, byte USBH_Device_INTERFACE_INDEX, byte massStorageLogicalUnit);
        
        public PersistentStorage(USBH_Device usbDevice)
        {
            // Passes logical unit 0, the first unit on the device.
            this.PersistentStorage_Helper(usbDevice.ID, usbDevice.INTERFACE_INDEX, 0);
        }
        
        public PersistentStorage(USBH_Device usbDevice, byte massStorageLogicalUnit)
        {
            // The logical unit number reaches the runtime helper without any check here.
            this.PersistentStorage_Helper(usbDevice.ID, usbDevice.INTERFACE_INDEX, massStorageLogicalUnit);
        }
        
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern void MountFileSystem();
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern void UnmountFileSystem();
    }
}

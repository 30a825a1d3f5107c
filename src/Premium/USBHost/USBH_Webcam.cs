using System.Runtime.CompilerServices;
using RENVABEX.Premium.System;
using Microsoft.SPOT;

namespace RENVABEX.Premium.USBHost
{
    public class USBH_WebcamEventArgs {}

    /// <summary>The class that provide method to communicate with a standard USB-UVC device.</summary>
    public class USBH_Webcam : USBH_Device
    {
        
        private uint wcID;

        private ImageFormat currentFormat;

        private enum NativeFormat : byte
        {
            YUV2 = 0
        }

        /// <summary>Supported format class</summary>
        public class ImageFormat
        {
            private readonly NativeFormat NativeFormat;

            /// <summary>Frame width</summary>
            public readonly int Width;

            /// <summary>Frame height</summary>
            public readonly int Height;

            private readonly byte bFormatIndex;

            private readonly byte bFrameIndex;

            internal ImageFormat() { }
        }

        [MethodImpl(MethodImplOptions.InternalCall)]
        private extern void Init(uint id, byte interaceIndex);

        [MethodImpl(MethodImplOptions.InternalCall)]
        extern ~USBH_Webcam();

        [MethodImpl(MethodImplOptions.InternalCall)]
        extern int GetFormatsCount();
        [MethodImpl(MethodImplOptions.InternalCall)]
        extern void GetFormats_Internal(ImageFormat[] f);

        [MethodImpl(MethodImplOptions.InternalCall)]
        extern void StartStreaming_Internal(ImageFormat format);

        /// <summary>Stops image streaming from the device.</summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern void StopStreaming();
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern bool IsNewImageReady();

        /// <summary>Draws an image.</summary>
        /// <param name="bitmap">The bitmap surface to draw to.</param>
        /// <param name="xBitmap">x position on the bitmap in pixels.</param>
        /// <param name="yBitmap">y position on the bitmap in pixels.</param>
        /// <param name="width">The width of the drawing.</param>
        /// <param name="height">The height of the drawing</param>
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern void DrawImage(Bitmap bitmap, int xBitmap, int yBitmap, int width, int height);

        static void _Dummy(USBH_Webcam sender, USBH_WebcamEventArgs args) { }

        USBH_WebcamEventHandler disconnectEvent = new USBH_WebcamEventHandler(_Dummy);

        /// <summary>The event points to the disconnect event handler back.</summary>
        public event USBH_WebcamEventHandler Disconnected
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                disconnectEvent += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                disconnectEvent -= value;
            }
        }

        /// <summary>Constructs a new instance of USBH_Webcam class.</summary>
        /// <param name="device">An instance of the video class device to connect to.</param>
        public USBH_Webcam(USBH_Device device)
            : base(device)
        {
            Init(this.ID, this.INTERFACE_INDEX);
            USBHostController.DeviceDisconnectedEvent += new USBH_DeviceConnectionEventHandler(USBHostController_DeviceDisconnectedEvent);
        }

        /// <summary>Gets the currently selected format.</summary>
        public ImageFormat CurrentFormat
        {
            get
            {
                return currentFormat;
            }
        }

        /// <summary>Gets a list of formats supported by the device.</summary>
        /// <returns>An arrays of formats listing supported image formats.</returns>
        public ImageFormat[] GetSupportedFormats()
        {
            int count;
            ImageFormat[] ret;

            count = GetFormatsCount();
            ret = new ImageFormat[count];

            for (int i = 0; i < count; i++)
                ret[i] = new ImageFormat();

            GetFormats_Internal(ret);

            return ret;
        }

        /// <summary>Starts streaming from the device in the particular format.</summary>
        /// <param name="format">An instance of the format defining the format to use. Refer to GetSupportedFormats().</param>
        public void StartStreaming(ImageFormat format)
        {
            StartStreaming_Internal(format);
            currentFormat = format;
        }

        private void USBHostController_DeviceDisconnectedEvent(USBH_Device device)
        {
            if (device.ID == this.ID)
            {
                USBHostController.DeviceDisconnectedEvent -= new USBH_DeviceConnectionEventHandler(USBHostController_DeviceDisconnectedEvent);
                disconnectEvent(this, null);
                disconnectEvent = null;
            }


        }


    }

   
}

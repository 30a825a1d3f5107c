/*
 * Wraps a native camera driver. The constructor opens the native side and reads its format table
 * into ImageFormat objects. StartStreaming hands one of those objects back to native code, and the
 * GetImage overloads then copy frames into a bitmap. The streaming flag gates every frame call.
 * CheckEvents runs on each poll, asks native code whether a new frame exists and raises
 * ImageAvailable; Dispose releases the native side.
 */
using System;
using System.Runtime.CompilerServices;
using Microsoft.SPOT;
using RENVABEX.Usb;

namespace RENVABEX.Usb.Host {
    public class Webcam : BaseDevice {
        /// <summary>
        /// Built once in the constructor from the native table; SupportedFormats returns this same
        /// array, so every caller shares its elements.
        /// </summary>
        private ImageFormat[] supportedFormats;
        private ImageFormat currentFormat;
        /// <summary>
        /// True only between a successful StartStreaming and the next StopStreaming; every frame
        /// method and CheckEvents check it first.
        /// </summary>
        private bool streaming;
        private UInt32 nativePointer;
        /// <summary>
        /// Backing delegate for ImageAvailable; add and remove are synchronized so concurrent
        /// subscriptions don't lose updates.
        /// </summary>
        private ImageAvailableEventHandler imageAvailableHandler;

        public event ImageAvailableEventHandler ImageAvailable {
            [MethodImplAttribute(MethodImplOptions.Synchronized)]
            add {
                this.imageAvailableHandler += value;
            }
            [MethodImplAttribute(MethodImplOptions.Synchronized)]
            remove {
                this.imageAvailableHandler -= value;
            }
        }

        public ImageFormat[] SupportedFormats { get { return this.supportedFormats; } }
        /// <summary>
        /// Still holds the last started format after StopStreaming, since only StartStreaming
        /// assigns it.
        /// </summary>
        public ImageFormat CurrentStreamingFormat { get { return this.currentFormat; } }

        /// <summary>
        /// Carries the native format, format index and frame index that StartStreaming passes back
        /// unchanged; the internal constructor means callers can only obtain instances through
        /// SupportedFormats.
        /// </summary>
        public class ImageFormat {
            internal byte format;
            internal byte formatIndex;
            internal byte frameIndex;
            internal int width;
            internal int height;

            public int Width { get { return this.width; } }
            public int Height { get { return this.height; } }

            internal ImageFormat() { }
        }

        [MethodImpl(MethodImplOptions.InternalCall)]
        private extern void NativeConstructor(UInt32 id, byte interaceIndex);
        [MethodImpl(MethodImplOptions.InternalCall)]
        private extern void NativeFinalize();

        [MethodImpl(MethodImplOptions.InternalCall)]
        private extern int NativeFormatCount();
        [MethodImpl(MethodImplOptions.InternalCall)]
        private extern void NativeFormats(byte[] format, byte[] formatIndex, byte[] frameIndex, int[] width, int[] height);
        [MethodImpl(MethodImplOptions.InternalCall)]
        private extern bool NativeIsNewImageAvailable();
        [MethodImpl(MethodImplOptions.InternalCall)]
        private extern void NativeGetImage(Bitmap bitmap, int x, int y, int width, int height);
        [MethodImpl(MethodImplOptions.InternalCall)]
        private extern void NativeStartStreaming(byte format, byte formatIndex, byte frameIndex, int width, int height);
        [MethodImpl(MethodImplOptions.InternalCall)]
        private extern void NativeStopStreaming();

        public Webcam(uint id, byte interfaceIndex, ushort vendorId, ushort productId, byte portNumber)
            : base(id, interfaceIndex, DeviceType.Webcam, vendorId, productId, portNumber) {

            // Native state must exist before the count and format queries below, which read from
            // it.
            this.NativeConstructor(this.Id, this.InterfaceIndex);

            var count = this.NativeFormatCount();
            this.streaming = false;
            this.currentFormat = null;
            // A count of zero leaves an empty array, so there is no format to stream with.
            this.supportedFormats = new ImageFormat[count];
            byte[] formats = new byte[count];
            byte[] formatIndex = new byte[count];
            byte[] frameIndex = new byte[count];
            int[] width = new int[count];
            int[] height = new int[count];
            // One native call fills five parallel arrays; entry i of each describes the same
            // format, so all five must have length count.
            this.NativeFormats(formats, formatIndex, frameIndex, width, height);
            for (int i = 0; i < count; i++) {
                this.supportedFormats[i] = new ImageFormat() {
                    format = formats[i],
                    formatIndex = formatIndex[i],
                    frameIndex = frameIndex[i],
                    width = width[i],
                    height = height[i],
                };
            }

            this.WorkerInterval = 100;
        }
        ~Webcam() {
            this.Dispose(false);
        }
        /// <summary>
        /// Native streaming starts before the flag and current format are set, so if the native
        /// call throws, the object stays not streaming.
        /// </summary>
        public void StartStreaming(ImageFormat format) {
            if (format == null) throw new ArgumentNullException("format");
            if (this.streaming) throw new InvalidOperationException("You are already streaming.");
            this.CheckObjectState(true);
            this.NativeStartStreaming(format.format, format.formatIndex, format.frameIndex, format.Width, format.Height);
            this.streaming = true;
            this.currentFormat = format;
        }
        public void StopStreaming() {
            if (!this.streaming) throw new InvalidOperationException("You must call StartStreaming first.");
            this.CheckObjectState(true);
            this.NativeStopStreaming();

            this.streaming = false;
        }
        public bool IsNewImageAvailable() {
            if (!this.streaming) throw new InvalidOperationException("You must call StartStreaming first.");
            this.CheckObjectState(true);
            return this.NativeIsNewImageAvailable();
        }
        /// <summary>
        /// Allocates a bitmap the size of the current format, so with a 640x480 format every call
        /// creates a new 640x480 bitmap.
        /// </summary>
        public Bitmap GetImage() {
            if (!this.streaming) throw new InvalidOperationException("You must call StartStreaming first.");
            Bitmap bitmap = new Bitmap(this.currentFormat.Width, this.currentFormat.Height);
            this.GetImage(bitmap);
            return bitmap;
        }
        public void GetImage(Bitmap bitmap) {
            if (!this.streaming) throw new InvalidOperationException("You must call StartStreaming first.");
            if (bitmap == null) throw new ArgumentNullException("bitmap");
            // Fills the whole bitmap, which may differ in size from the stream format.
            this.GetImage(bitmap, 0, 0, bitmap.Width, bitmap.Height);
        }
        public void GetImage(Bitmap bitmap, int x, int y, int width, int height) {
            if (!this.streaming) throw new InvalidOperationException("You must call StartStreaming first.");
            if (bitmap == null) throw new ArgumentNullException("bitmap");
            if (x < 0) throw new ArgumentOutOfRangeException("x", "x must be non-negative.");
            if (y < 0) throw new ArgumentOutOfRangeException("y", "y must be non-negative.");
            if (width < 0) throw new ArgumentOutOfRangeException("width", "width must be positive.");
            if (height < 0) throw new ArgumentOutOfRangeException("height", "height must be positive.");
            // Example: a 320-wide bitmap with x = 10 accepts a width up to 310; a width of 311
            // gives 321 and throws.
            if (bitmap.Width < (x + width)) throw new ArgumentOutOfRangeException("bitmap", "bitmap.Width must be at least x + width.");
            if (bitmap.Height < (y + height)) throw new ArgumentOutOfRangeException("bitmap", "bitmap.Height must be at least y + height.");
            this.CheckObjectState(true);
            this.NativeGetImage(bitmap, x, y, width, height);
        }
        protected override void Dispose(Boolean disposing) {
            // Once the object is marked disposed, this early return keeps native finalization from
            // running again through Dispose or the finalizer.
            if (this.disposed) return;
            // Native state is released before base disposal, and this also happens on the
            // finalizer path, where disposing is false.
            this.NativeFinalize();
            base.Dispose(disposing);
        }
        protected override void CheckEvents(Object sender) {
            // Skips a disposed or idle camera quietly instead of throwing, because the poll runs
            // without a caller to catch errors.
            if (!this.CheckObjectState(false)) return;
            if (!this.streaming) return;
            try {
                // Any exception from the poll is swallowed, so a failed check only means no event
                // is raised this round.
                if (this.IsNewImageAvailable()) this.OnImageAvailable();
            } catch { }
        }
        private void OnImageAvailable() {
            // Copying to a local keeps a concurrent unsubscribe from nulling the delegate between
            // the check and the call.
            var imageAvailable = this.imageAvailableHandler;
            if (imageAvailable != null) imageAvailable(this, new Microsoft.SPOT.EventArgs());
        }
        public delegate void ImageAvailableEventHandler(Webcam sender, Microsoft.SPOT.EventArgs e);
    }
}

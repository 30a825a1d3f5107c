/*
 * Writes bytes out over eight data pins plus a write pin by handing the work to native routines.
 * The constructor packs the pin numbers into a ten-slot uint array and calls Native_Init with it.
 * Write and Dispose then pass that same array to Native_Write and Native_Uninit. The array is the
 * only state shared between the managed object and the native side. The finalizer falls back to
 * Dispose so the native uninit still runs if the caller never disposes.
 */
using System;
using Microsoft.SPOT.Hardware;

namespace RENVABEX.Premium.Hardware
{
    /// <summary>
    /// A class that allows you to write parallel data.
    /// </summary>
    public class ParallelPort : IDisposable
    {
        /// <summary>
        /// Slots 0 to 7 hold the data pins and slot 8 holds the write pin, which leaves slot 9 at
        /// its default of zero in the managed code.
        /// </summary>
        private const uint NATIVE_DATA_SIZE = 10;

        /// <summary>
        /// This array is passed as the first argument of every native call, so its layout must stay
        /// fixed after construction.
        /// </summary>
        private uint[] nativeData = new uint[NATIVE_DATA_SIZE];
        private byte disposed;
        private byte pinsOutput;

        /// <summary>
        /// Allows you to write parallel data to a device. 
        /// </summary>
        /// <param name="dataPins">Data pins to use to write up to 8 bits.</param>
        /// <param name="writePin">Write pin.</param>
        public ParallelPort(Cpu.Pin[] dataPins, Cpu.Pin writePin)
        {
            // Exactly eight data pins are required: passing seven or nine throws, and a null array
            // throws NullReferenceException when Length is read.
            if (dataPins.Length != 8) throw new ArgumentException();
            if (writePin == Cpu.Pin.GPIO_NONE) throw new ArgumentException();

            // Pin i goes to slot i, so dataPins[0] is slot 0 and dataPins[7] is slot 7.
            for (int i = 0; i < dataPins.Length; i++)
                this.nativeData[i] = (uint)dataPins[i];

            this.nativeData[8] = (uint)writePin;

            // Every pin slot must be filled before this call, because Native_Init receives the
            // array as it stands.
            this.Native_Init(this.nativeData);
        }

        /// <summary>
        /// Writes parallel data to a device. 
        /// </summary>
        /// <param name="data">Array of data to send to the parallel device.</param>
        /// <param name="offset">The index of the data array to begin writing data at.</param>
        /// <param name="count">The number of bytes to write from buffer.</param>
        public void Write(byte[] data, int offset, int count)
        {
            // No offset or count check happens on the managed side; data, offset and count go
            // straight to native code together with the pin array.
            this.Native_Write(this.nativeData, data, offset, count);
        }

        /// <summary>
        /// Disposes the ParallelPort instance, releasing used resources.
        /// </summary>
        public void Dispose()
        {
            // Releases through the same array that was given to Native_Init, so the native side
            // sees the same pin numbers at both ends. A second call, including the finalizer's
            // after an explicit Dispose, does nothing.
            if (this.disposed == 0)
            {
                this.Native_Uninit(this.nativeData);
                this.disposed = 1;
            }
        }

        /// <summary>
        /// Cleans up managed and unmanaged resources.
        /// </summary>
        ~ParallelPort()
        {
            this.Dispose();
        }

        #region Native Calls

        /// <summary>
        /// All three natives take nativeData first; keep that parameter order if the native
        /// signatures change.
        /// </summary>
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        private extern void Native_Init(uint[] nativeData);
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        private extern void Native_Uninit(uint[] nativeData);
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        private extern void Native_Write(uint[] nativeData, byte[] data, int offset, int count);

        #endregion
    }
}

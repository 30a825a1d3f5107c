/*
 * Drives a pin with a pattern of levels through native routines. The constructor passes the pin
 * number, its starting level and the maximum number of timings to OutputCompare_ctor. After that,
 * the Set and SetBlocking overloads hand native code either a single level or a slice of a uint
 * timing array. IsActive, Dispose and the finalizer are all native as well, so construction must
 * come first and every later call acts on the state it set up.
 */
using System;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;

namespace RENVABEX.Premium.Hardware
{
    /// <summary>
    /// A class that represents a SignalGenerator.
    /// </summary>
    public class SignalGenerator : IDisposable
    {
        private byte disposed;

        public extern bool IsActive
        {
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            get;
        }

        uint address;

        /// <summary>
        /// Disposal is entirely native; no managed flag here guards against repeated calls.
        /// </summary>
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public extern void Dispose();

        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        private extern void OutputCompare_ctor(uint pin, bool initialValue, int MAX_TIMINGS_BUFFER_SIZE);

        /// <summary>
        /// Allows you to initialize a signal generator on the specified pin. This constructor allows you to set the maximum number of timings this object can contain.
        /// </summary>
        /// <param name="pin">The pin to generate signals on.</param>
        /// <param name="initialValue">Initial signal value.</param>
        /// <param name="MAX_TIMINGS_BUFFER_SIZE">The maximum number of timings.</param>
        public SignalGenerator(Cpu.Pin pin, bool initialValue, int MAX_TIMINGS_BUFFER_SIZE)
        {
            // The Cpu.Pin value is cast to uint for the native constructor.
            // MAX_TIMINGS_BUFFER_SIZE sets the number of timings this object can hold.
            this.OutputCompare_ctor((uint)pin, initialValue, MAX_TIMINGS_BUFFER_SIZE);
        }

        /// <summary>
        /// The finalizer is native too, so the native side handles cleanup both for Dispose and for
        /// collection.
        /// </summary>
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        extern ~SignalGenerator();

        /// <summary>
        /// This overload takes only a level and no timing array.
        /// </summary>
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public extern void Set(bool pinState);

        /// <summary>
        /// Reads bufferCount timings starting at bufferOffset; bufferRepeating is passed through to
        /// native code.
        /// </summary>
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public extern void Set(bool initialValue, uint[] timingsBuffer_us, int bufferOffset, int bufferCount, bool bufferRepeating);

        /// <summary>
        /// lastBitHoldTime_us and disableInterrupts are passed alongside the timing slice.
        /// </summary>
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public extern void SetBlocking(bool initialValue, uint[] timingsBuffer_us, int bufferOffset, int bufferCount, uint lastBitHoldTime_us, bool disableInterrupts);
        /// <summary>
        /// Same as the overload above, with an added carrierFrequency_hz argument.
        /// </summary>
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public extern void SetBlocking(bool initialValue, uint[] timingsBuffer_us, int bufferOffset, int bufferCount, uint lastBitHoldTime_us, bool disableInterrupts, uint carrierFrequency_hz);
    }
}

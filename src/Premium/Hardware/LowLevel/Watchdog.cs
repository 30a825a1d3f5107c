/*
 * Exposes the hardware watchdog through static native members. Enable starts it with a timeout in
 * milliseconds. After that, ResetCounter must be called within each timeout period, or the device
 * resets. Disable stops it. MAX_TIMEOUT and LastResetCause are read from native state, and the
 * latter lets startup code check whether the previous reset came from the watchdog.
 */
namespace RENVABEX.Premium.Hardware.LowLevel
{
    /// <summary>
    /// A class that represents the hardware Watchdog.
    /// </summary>
    public static class Watchdog
    {
        /// <summary>
        /// Specifies the reset cause of the last reset.
        /// </summary>
        public enum ResetCause : byte
        {
            /// <summary>
            /// Hard Reset.
            /// </summary>
            HardReset = 0,

            /// <summary>
            /// Watchdog Reset.
            /// </summary>
            WatchdogReset = 1,
        }

        /// <summary>
        /// Gets the reset cause of the last reset.
        /// </summary>
        public static extern ResetCause LastResetCause
        {
            // Returned as the byte-based ResetCause: 0 means a hard reset and 1 means a watchdog
            // reset.
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            get;
        }

        /// <summary>
        /// Shows the largest alowed watchdog timeout.
        /// </summary>
        public static extern uint MAX_TIMEOUT
        {
            // Despite its constant-style name, this is a property read from native code each time;
            // check a timeout against it before calling Enable.
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            get;
        }

        /// <summary>
        /// Starts the watchdog.
        /// </summary>
        /// <param name="timeout_ms">Watchdog timeout in milliseconds.</param>
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public static extern void Enable(uint timeout_ms);

        /// <summary>
        /// Disables the watchdog timer.
        /// </summary>
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public static extern void Disable();

        /// <summary>
        /// Resets the watchdog counter. This function basically works as a "kick" to signal the timer to start over. If not done within the timeout period, the device will reset.
        /// </summary>
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public static extern void ResetCounter();
    }
}

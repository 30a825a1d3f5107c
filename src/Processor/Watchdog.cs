/*
 * Wraps runtime-implemented watchdog calls in a static class with cached state. The static
 * constructor reads the last reset cause and the maximum timeout once. Enable checks and stores
 * the timeout before passing it down. ResetCounter forwards only while enabled. The properties
 * report the cached values, not a fresh query.
 */
using System;

namespace RENVABEX.Processor {
    public static class Watchdog {
        public enum ResetCause: byte { Normal, Watchdog }

        private static ResetCause lastResetCause;
        private static uint maxTimeout;
        private static uint timeout;
        private static bool enabled;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        private extern static byte NativeLastResetCause();
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        private extern static uint NativeGetMaxTimeout();
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        private extern static void NativeEnable(uint timeout);
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        private extern static void NativeDisable();
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        private extern static void NativeResetCounter();

        public static ResetCause LastResetCause { get { return lastResetCause; } }
        public static int MaxTimeoutPeriod { get { return (int)maxTimeout; } }
        public static int TimeoutPeriod { get { return (int)timeout; } }
        public static bool Enabled { get { return enabled; } }

        static Watchdog() {
            lastResetCause = (ResetCause)NativeLastResetCause();
            maxTimeout = NativeGetMaxTimeout();
            // Starts disabled with a zero timeout, so TimeoutPeriod reads 0 until Enable succeeds.
            timeout = 0;
            enabled = false;
        }

        public static void ResetCounter() {
            if (!enabled)
                return;
            NativeResetCounter();
        }
        /// <summary>
        /// Accepts 1 through MaxTimeoutPeriod. For example, with a maximum of 4000, 4000 passes and
        /// 4001 throws. A second call while enabled throws, so Disable must come first to change
        /// the timeout.
        /// </summary>
        public static void Enable(int timeout) {
            if (enabled)
                throw new InvalidOperationException("Watchdog is already enabled.");
            if (timeout <= 0)
                throw new ArgumentOutOfRangeException("value", "value must be positive.");
            // Both operands widen to long, so the int and uint comparison is exact.
            if (timeout > maxTimeout)
                throw new ArgumentOutOfRangeException("value", "value must not exceed MaxTimeoutPeriod.");

            enabled = true;
            Watchdog.timeout = (uint)timeout;
            NativeEnable(Watchdog.timeout);
        }
        /// <summary>
        /// Has no enabled check, so it can be called repeatedly. TimeoutPeriod keeps the last value
        /// set.
        /// </summary>
        public static void Disable() {
            NativeDisable();
            enabled = false;
        }
    }
}

// Firmware stand-in for the watchdog natives of RENVABEX.Premium.Hardware.LowLevel.Watchdog (001) and
// RENVABEX.Processor.Watchdog (010): whether it runs, its timeout, the last kick, the last reset's cause.
using System;

namespace Firmware
{
    public static class RENVABEX_Premium_Hardware_LowLevel_Watchdog
    {
        /// <summary>The board's watchdog counts at most 16 seconds.</summary>
        internal const uint MaxTimeout = 16000;

        /// <summary>The other side: the cause of the board's last reset.</summary>
        public static RENVABEX.Premium.Hardware.LowLevel.Watchdog.ResetCause LastReset { get; set; }

        /// <summary>The other side: whether the watchdog runs, its timeout in milliseconds, its last kick.</summary>
        public static bool Running { get; private set; }
        public static uint Timeout { get; private set; }
        public static DateTime LastKick { get; private set; }

        internal static RENVABEX.Premium.Hardware.LowLevel.Watchdog.ResetCause get_LastResetCause()
        {
            return LastReset;
        }

        internal static uint get_MAX_TIMEOUT()
        {
            return MaxTimeout;
        }

        internal static void Enable(uint timeout_ms)
        {
            Timeout = timeout_ms;
            LastKick = DateTime.UtcNow;
            Running = true;
        }

        internal static void Disable()
        {
            Running = false;
        }

        internal static void ResetCounter()
        {
            LastKick = DateTime.UtcNow;
        }
    }

    public static class RENVABEX_Processor_Watchdog
    {
        /// <summary>The board's watchdog counts at most 16 seconds.</summary>
        internal const uint MaxTimeout = 16000;

        /// <summary>The other side: the cause of the board's last reset.</summary>
        public static RENVABEX.Processor.Watchdog.ResetCause LastReset { get; set; }

        /// <summary>The other side: whether the watchdog runs, its timeout in milliseconds, its last kick.</summary>
        public static bool Running { get; private set; }
        public static uint Timeout { get; private set; }
        public static DateTime LastKick { get; private set; }

        internal static byte NativeLastResetCause()
        {
            return (byte)LastReset;
        }

        internal static uint NativeGetMaxTimeout()
        {
            return MaxTimeout;
        }

        internal static void NativeEnable(uint timeout)
        {
            Timeout = timeout;
            LastKick = DateTime.UtcNow;
            Running = true;
        }

        internal static void NativeDisable()
        {
            Running = false;
        }

        internal static void NativeResetCounter()
        {
            LastKick = DateTime.UtcNow;
        }
    }
}

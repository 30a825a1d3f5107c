// Firmware stand-in for the natives of RENVABEX.Premium.Hardware.RealTimeClock (001): a clock that runs
// on from the time last set (from the host's time at start), and the alarm time, kept for the other side.
using System;
using System.Diagnostics;

namespace Firmware
{
    public static class RENVABEX_Premium_Hardware_RealTimeClock
    {
        private static readonly object sync = new object();
        private static DateTime setTime = DateTime.Now;
        private static readonly Stopwatch sinceSet = Stopwatch.StartNew();
        private static DateTime alarm;

        /// <summary>The other side: the wakeup alarm time last set.</summary>
        public static DateTime Alarm
        {
            get { lock (sync) return alarm; }
        }

        /// <summary>As the property's documentation says: no longer supported, always false.</summary>
        internal static bool get_IsTimeValid()
        {
            return false;
        }

        internal static void SetTimeHelper(int year, int month, int day, int DayOfWeek, int hour, int minute, int second, int millisecond)
        {
            DateTime time = new DateTime(year, month, day, hour, minute, second, millisecond);
            lock (sync)
            {
                setTime = time;
                sinceSet.Restart();
            }
        }

        internal static void GetTimeHelper(out int year, out int month, out int day, out int hour, out int minute, out int second, out int millisecond)
        {
            DateTime now;
            lock (sync) now = setTime + sinceSet.Elapsed;
            year = now.Year;
            month = now.Month;
            day = now.Day;
            hour = now.Hour;
            minute = now.Minute;
            second = now.Second;
            millisecond = now.Millisecond;
        }

        internal static void SetAlarmHelper(int year, int month, int day, int DayOfWeek, int hour, int minute, int second, int millisecond)
        {
            DateTime time = new DateTime(year, month, day, hour, minute, second, millisecond);
            lock (sync) alarm = time;
        }
    }
}

/*
 * Moves date and time values between DateTime and the native clock as separate integer fields.
 * SetTime and SetAlarm break a DateTime into year, month, day, day of week, hour, minute, second
 * and millisecond, in that order. GetTime reads back every field except day of week and rebuilds a
 * DateTime, which works out the day of week itself.
 */
using System;

namespace RENVABEX.Premium.Hardware
{
    /// <summary>
    /// A class that represents the RealTimeClock.
    /// </summary>
    public static class RealTimeClock
    {
        /// <summary>
        /// Returns true is the time is valid. This property is no longer supported and will always return false.
        /// </summary>
        [Obsolete("This property, in certain situations, does not perform as expected. It is no longer supported and always returns false. Please see RealTimeClock class for alternatives.")]
        public static extern bool IsTimeValid
        {
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            get;
        }

        /// <summary>
        /// Sets the time on the RealTimeClock.
        /// </summary>
        /// <param name="time">The time to set.</param>
        public static void SetTime(DateTime time)
        {
            // DayOfWeek counts Sunday as 0 through Saturday as 6, so a Monday is passed as 1.
            // Precision finer than one millisecond is dropped.
            SetTimeHelper(time.Year, time.Month, time.Day, (int)time.DayOfWeek, time.Hour, time.Minute, time.Second, time.Millisecond);
        }

        /// <summary>
        /// Returns the current time on the RealTimeClock.
        /// </summary>
        /// <returns>The specified time.</returns>
        public static DateTime GetTime()
        {
            int iyear, imonth, iday, ihour, iminute, isecond, imillisecond;

            // Day of week is not read back here; the DateTime built from the other fields supplies
            // it.
            GetTimeHelper(out iyear, out imonth, out iday, out ihour, out iminute, out isecond, out imillisecond);

            // If the native fields form no valid date, for example month 0, the DateTime
            // constructor throws ArgumentOutOfRangeException.
            return new DateTime(iyear, imonth, iday, ihour, iminute, isecond, imillisecond); 
        }  

        /// <summary>
        /// Allows you to set a wakeup RealTimeClock alarm.
        /// </summary>
        /// <param name="time">The alarm time.</param>
        public static void SetAlarm(DateTime time)
        {
            // The alarm is given as an absolute date and time, laid out in the same field order as
            // SetTime.
            SetAlarmHelper(time.Year, time.Month, time.Day, (int)time.DayOfWeek, time.Hour, time.Minute, time.Second, time.Millisecond);
        }  

        #region Native Calls

        /// <summary>
        /// SetTimeHelper and SetAlarmHelper share one parameter order, with DayOfWeek fourth.
        /// </summary>
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        private static extern void SetTimeHelper(int year, int month, int day, int DayOfWeek, int hour, int minute, int second, int millisecond);
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        private static extern void GetTimeHelper(out int year, out int month, out int day,out  int hour, out int minute, out int second, out int millisecond);
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        private static extern void SetAlarmHelper(int year, int month, int day, int DayOfWeek, int hour, int minute, int second, int millisecond);

        #endregion
    }    
}

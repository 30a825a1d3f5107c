using System;

namespace RENVABEX.Premium.Hardware.LowLevel
{
    /// <summary>
    /// Provides some power control features.
    /// </summary>
    public static class Power
    {
        /// <summary>
        /// Specifies which wake up interrupt to listen for while the device is in hibernation mode.
        /// </summary>
        [Flags]
        public enum WakeUpInterrupt : uint
        {
            /// <summary>
            /// External Pin Interrupt.
            /// </summary>
            EINT0 = (1 << 0),

            /// <summary>
            /// CAN1 and CAN2.
            /// </summary>
            CAN = (1 << 6),

            /// <summary>
            /// GPIO Ports 0 and 2.
            /// </summary>
            InterruptInputs = (0x03 << 7),

            /// <summary>
            /// Brown Out Detection.
            /// </summary>
            BrownOutDetect = (1 << 14),

            /// <summary>
            /// RTC Alarm Interrupt.
            /// </summary>
            RTCAlarm = (1 << 15),
        }

        /// <summary>
        /// Places the device into hibernation mode. When successful, this method will never return and the device will reset when woken. However, it can fail in case no wakeup sources are registered.
        /// </summary>
        /// <param name="WakeUpInterrupt">Bit-mask enumerator of sources that can wake up the device.</param>
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public static extern void Hibernate(WakeUpInterrupt WakeUpInterrupt);

        /// <summary>
        /// Allows you to turn the ethernet main oscillator power on or off. This may be turned off to save power. This affects the ethernet module and its main power source.
        /// </summary>
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public static extern void EthernetOscillatorEnable(bool state);
    }    
}

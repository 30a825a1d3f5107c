// Firmware stand-in for the natives of RENVABEX.Premium.Hardware.LowLevel.Power (001): hibernation,
// which with a wake-up source ends in a reset, and the Ethernet oscillator's power.
using RENVABEX.Premium.Hardware.LowLevel;

namespace Firmware
{
    public static class RENVABEX_Premium_Hardware_LowLevel_Power
    {
        /// <summary>The other side: whether the Ethernet main oscillator has power (it has at power-up).</summary>
        public static bool EthernetOscillatorOn { get; private set; } = true;

        /// <summary>With no wake-up source the board cannot hibernate and returns; else it sleeps and resets when woken.</summary>
        internal static void Hibernate(Power.WakeUpInterrupt WakeUpInterrupt)
        {
            if (WakeUpInterrupt == 0) return;
            throw new BoardResetException("woken from hibernation (wake-up sources " + WakeUpInterrupt + ")");
        }

        internal static void EthernetOscillatorEnable(bool state)
        {
            EthernetOscillatorOn = state;
        }
    }
}

// Firmware stand-in for the native of RENVABEX.Processor.Power (010); its public member is the other side:
// whether the Ethernet oscillator runs.
namespace Firmware
{
    public static class RENVABEX_Processor_Power
    {
        /// <summary>Whether the Ethernet oscillator runs; the board starts with it running.</summary>
        public static bool EthernetOscillatorRunning { get; private set; } = true;

        internal static void SetEthernetOscillatorState(bool state)
        {
            EthernetOscillatorRunning = state;
        }
    }
}

// Firmware stand-in for the native of RENVABEX.Processor.Power (010): it switches the board's one Ethernet
// oscillator, whose state the stand-in of LowLevel.Power (001) keeps.
namespace Firmware
{
    public static class RENVABEX_Processor_Power
    {
        internal static void SetEthernetOscillatorState(bool state)
        {
            RENVABEX_Premium_Hardware_LowLevel_Power.EthernetOscillatorEnable(state);
        }
    }
}

/*
 * Maps each device type name to a fixed byte value.
 */
namespace RENVABEX.Processor {
    public enum DeviceType : byte {
        EMX = 5,
        G120 = 8,
        G400 = 9,
        CerbFamily = 10,
        FEZHydra = 11,
        G80 = 12,
        G30 = 13,
        G120E = 14
    }
}

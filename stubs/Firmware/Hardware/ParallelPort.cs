// Firmware stand-in for the natives of RENVABEX.Premium.Hardware.ParallelPort (001): each byte written
// is put on the data pins (bit i on nativeData[i]) and latched by a strobe of the write pin (nativeData[8]).
using System;
using System.Collections.Generic;
using Microsoft.SPOT.Hardware;
using RENVABEX.Premium.Hardware;

namespace Firmware
{
    public static class RENVABEX_Premium_Hardware_ParallelPort
    {
        /// <summary>Slot 9 of nativeData, which the managed side leaves at zero: 1 while the port is open.</summary>
        private const int OPEN = 9;

        /// <summary>Each strobe of a write pin, with the data pins that were high at that strobe.</summary>
        private static readonly List<KeyValuePair<uint, HashSet<uint>>> strobes = new List<KeyValuePair<uint, HashSet<uint>>>();

        /// <summary>
        /// The other side: a device wired to dataPins (bit i on dataPins[i]) takes the bytes strobed on
        /// writePin since it last read.
        /// </summary>
        public static byte[] Latched(Cpu.Pin[] dataPins, Cpu.Pin writePin)
        {
            List<byte> bytes = new List<byte>();
            lock (strobes)
            {
                foreach (KeyValuePair<uint, HashSet<uint>> strobe in strobes)
                {
                    if (strobe.Key != (uint)writePin) continue;
                    int value = 0;
                    for (int bit = 0; bit < dataPins.Length; bit++)
                    {
                        if (strobe.Value.Contains((uint)dataPins[bit])) value |= 1 << bit;
                    }
                    bytes.Add((byte)value);
                }
                strobes.RemoveAll(strobe => strobe.Key == (uint)writePin);
            }
            return bytes.ToArray();
        }

        internal static void Native_Init(ParallelPort self, uint[] nativeData)
        {
            lock (strobes) nativeData[OPEN] = 1;
        }

        internal static void Native_Uninit(ParallelPort self, uint[] nativeData)
        {
            lock (strobes) nativeData[OPEN] = 0;
        }

        internal static void Native_Write(ParallelPort self, uint[] nativeData, byte[] data, int offset, int count)
        {
            lock (strobes)
            {
                if (nativeData[OPEN] == 0) throw new ObjectDisposedException("ParallelPort");
                for (int i = offset; i < offset + count; i++)
                {
                    HashSet<uint> high = new HashSet<uint>();
                    for (int bit = 0; bit < 8; bit++)
                    {
                        if ((data[i] & (1 << bit)) != 0) high.Add(nativeData[bit]);
                    }
                    strobes.Add(new KeyValuePair<uint, HashSet<uint>>(nativeData[8], high));
                }
            }
        }
    }
}

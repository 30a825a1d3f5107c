// Firmware stand-in for the natives of RENVABEX.Premium.Hardware.AnalogOut (001): a 10-bit DAC per
// output pin, which keeps the level and the samples that it is given for the other side to read.
using System;
using System.Collections.Generic;
using RENVABEX.Premium.Hardware;

namespace Firmware
{
    public static class RENVABEX_Premium_Hardware_AnalogOut
    {
        /// <summary>The DAC's highest level (10 bits).</summary>
        public const int MaxLevel = 1023;

        /// <summary>What an output pin puts out: a level, or samples played at a rate.</summary>
        public class Output
        {
            public int Level;
            public byte[] Samples;
            public int SampleRate;
            internal int Min;
            internal int Max = MaxLevel;
            internal WeakReference Owner;
        }

        private static readonly Dictionary<AnalogOut.Pin, Output> outputs = new Dictionary<AnalogOut.Pin, Output>();

        /// <summary>The other side: what the pin puts out, or null while no AnalogOut holds it.</summary>
        public static Output Read(AnalogOut.Pin pin)
        {
            lock (outputs)
            {
                Output output;
                return outputs.TryGetValue(pin, out output) ? output : null;
            }
        }

        /// <summary>The output that self holds; a long weak reference still finds it in self's finalizer.</summary>
        private static Output Of(AnalogOut self)
        {
            foreach (Output output in outputs.Values)
            {
                if (output.Owner.Target == self) return output;
            }
            throw new ObjectDisposedException("AnalogOut");
        }

        internal static void _ctor(AnalogOut self, AnalogOut.Pin aout)
        {
            lock (outputs) outputs[aout] = new Output { Owner = new WeakReference(self, true) };
        }

        internal static void SetLinearScale(AnalogOut self, int minValue, int maxValue)
        {
            lock (outputs)
            {
                Output output = Of(self);
                output.Min = minValue;
                output.Max = maxValue;
            }
        }

        /// <summary>Maps value from the linear scale [Min, Max] onto the DAC's levels [0, MaxLevel].</summary>
        internal static void Set(AnalogOut self, int value)
        {
            lock (outputs)
            {
                Output output = Of(self);
                long level = ((long)value - output.Min) * MaxLevel / ((long)output.Max - output.Min);
                output.Level = (int)Math.Max(0, Math.Min(MaxLevel, level));
                output.Samples = null;
            }
        }

        internal static void Set(AnalogOut self, byte[] data, int offset, int count, int dataRate)
        {
            byte[] samples = new byte[count];
            Array.Copy(data, offset, samples, 0, count);
            lock (outputs)
            {
                Output output = Of(self);
                output.Samples = samples;
                output.SampleRate = dataRate;
            }
        }

        internal static void Dispose(AnalogOut self)
        {
            lock (outputs)
            {
                foreach (KeyValuePair<AnalogOut.Pin, Output> pair in outputs)
                {
                    if (pair.Value.Owner.Target == self)
                    {
                        outputs.Remove(pair.Key);
                        return;
                    }
                }
            }
        }

        internal static void Finalize(AnalogOut self)
        {
            Dispose(self);
        }
    }
}

// Firmware stand-in for the natives of RENVABEX.Premium.Hardware.SignalGenerator (001): each pin keeps the
// waveform that it puts out (a level, then the time in microseconds between edges) for the other side.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Microsoft.SPOT.Hardware;
using RENVABEX.Premium.Hardware;

namespace Firmware
{
    public static class RENVABEX_Premium_Hardware_SignalGenerator
    {
        /// <summary>A waveform: InitialLevel, toggled after each timing; the last level held LastBitHold_us.</summary>
        public class Waveform
        {
            public bool InitialLevel;
            public uint[] Timings_us = new uint[0];
            public bool Repeating;
            public uint LastBitHold_us;
            public uint CarrierFrequency_hz;
        }

        private class Generator
        {
            internal WeakReference Owner;
            internal int MaxTimings;
            internal Waveform Output;
            internal Stopwatch Started = new Stopwatch();
        }

        private static readonly Dictionary<uint, Generator> pins = new Dictionary<uint, Generator>();

        /// <summary>The other side: the waveform that pin puts out, or null while no SignalGenerator holds it.</summary>
        public static Waveform Output(Cpu.Pin pin)
        {
            lock (pins)
            {
                Generator generator;
                return pins.TryGetValue((uint)pin, out generator) ? generator.Output : null;
            }
        }

        /// <summary>The generator that self holds; a long weak reference still finds it in self's finalizer.</summary>
        private static Generator Of(SignalGenerator self)
        {
            foreach (Generator generator in pins.Values)
            {
                if (generator.Owner.Target == self) return generator;
            }
            throw new ObjectDisposedException("SignalGenerator");
        }

        private static uint Duration_us(Waveform output)
        {
            uint total = output.LastBitHold_us;
            foreach (uint timing in output.Timings_us) total += timing;
            return total;
        }

        private static void Start(SignalGenerator self, Waveform output, uint[] timings, int offset, int count)
        {
            output.Timings_us = new uint[count];
            Array.Copy(timings, offset, output.Timings_us, 0, count);
            lock (pins)
            {
                Generator generator = Of(self);
                if (count > generator.MaxTimings) throw new ArgumentOutOfRangeException("bufferCount");
                generator.Output = output;
                generator.Started.Restart();
            }
        }

        internal static void OutputCompare_ctor(SignalGenerator self, uint pin, bool initialValue, int MAX_TIMINGS_BUFFER_SIZE)
        {
            lock (pins)
            {
                pins[pin] = new Generator { Owner = new WeakReference(self, true), MaxTimings = MAX_TIMINGS_BUFFER_SIZE, Output = new Waveform { InitialLevel = initialValue } };
            }
        }

        /// <summary>True while a waveform set without blocking is still going out: always when repeating.</summary>
        internal static bool get_IsActive(SignalGenerator self)
        {
            lock (pins)
            {
                Generator generator = Of(self);
                return generator.Started.IsRunning && (generator.Output.Repeating || generator.Started.Elapsed.Ticks < Duration_us(generator.Output) * 10L);
            }
        }

        internal static void Set(SignalGenerator self, bool pinState)
        {
            lock (pins)
            {
                Generator generator = Of(self);
                generator.Output = new Waveform { InitialLevel = pinState };
                generator.Started.Reset();
            }
        }

        internal static void Set(SignalGenerator self, bool initialValue, uint[] timingsBuffer_us, int bufferOffset, int bufferCount, bool bufferRepeating)
        {
            Start(self, new Waveform { InitialLevel = initialValue, Repeating = bufferRepeating }, timingsBuffer_us, bufferOffset, bufferCount);
        }

        internal static void SetBlocking(SignalGenerator self, bool initialValue, uint[] timingsBuffer_us, int bufferOffset, int bufferCount, uint lastBitHoldTime_us, bool disableInterrupts)
        {
            SetBlocking(self, initialValue, timingsBuffer_us, bufferOffset, bufferCount, lastBitHoldTime_us, disableInterrupts, 0);
        }

        /// <summary>Returns once the waveform has gone out; a carrier of 0 Hz is none.</summary>
        internal static void SetBlocking(SignalGenerator self, bool initialValue, uint[] timingsBuffer_us, int bufferOffset, int bufferCount, uint lastBitHoldTime_us, bool disableInterrupts, uint carrierFrequency_hz)
        {
            Waveform output = new Waveform { InitialLevel = initialValue, LastBitHold_us = lastBitHoldTime_us, CarrierFrequency_hz = carrierFrequency_hz };
            Start(self, output, timingsBuffer_us, bufferOffset, bufferCount);
            // No pin is driven here and disableInterrupts is ignored. The call only sleeps for the
            // waveform's length, rounded up to whole milliseconds (2500 us gives 3 ms). Real
            // hardware puts the edges out on the pin, shutting off interrupts when asked.
            Thread.Sleep((int)((Duration_us(output) + 999L) / 1000));
        }

        internal static void Dispose(SignalGenerator self)
        {
            lock (pins)
            {
                foreach (KeyValuePair<uint, Generator> pair in pins)
                {
                    if (pair.Value.Owner.Target == self)
                    {
                        pins.Remove(pair.Key);
                        return;
                    }
                }
            }
        }

        internal static void Finalize(SignalGenerator self)
        {
            Dispose(self);
        }
    }
}

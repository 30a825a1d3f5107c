// Firmware stand-in for the natives of RENVABEX.Premium.Hardware.SignalCapture (001): the signal that the
// other side puts on a pin (a level, then the time in microseconds between edges) waits to be captured.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.SPOT.Hardware;

namespace Firmware
{
    public static class RENVABEX_Premium_Hardware_SignalCapture
    {
        private class Signal
        {
            internal bool Level;
            internal uint[] Timings;
        }

        /// <summary>By pin, the signal not yet captured, or the level that the last one left.</summary>
        private static readonly Dictionary<uint, Signal> pins = new Dictionary<uint, Signal>();

        /// <summary>The other side: puts a signal on pin, starting at initialState and toggling after each timing.</summary>
        public static void PutSignal(Cpu.Pin pin, bool initialState, params uint[] timings_us)
        {
            lock (pins)
            {
                pins[(uint)pin] = new Signal { Level = initialState, Timings = (uint[])timings_us.Clone() };
                global::System.Threading.Monitor.PulseAll(pins);
            }
        }

        internal static int Read(uint pin, out bool initialState, uint[] buffer, int offset, int count, int timeout)
        {
            lock (pins)
            {
                Signal signal = WaitForSignal(pin, timeout);
                initialState = signal != null && signal.Level;
                return signal == null || signal.Timings.Length == 0 ? 0 : Capture(pin, signal, 0, buffer, offset, count);
            }
        }

        /// <summary>Captures from the first time the pin is at waitforInitialState: after the first edge if it starts at the other level.</summary>
        internal static int Read(uint pin, bool waitforInitialState, uint[] buffer, int offset, int count, int timeout)
        {
            lock (pins)
            {
                Signal signal = WaitForSignal(pin, timeout);
                if (signal == null || signal.Timings.Length == 0) return 0;
                return Capture(pin, signal, signal.Level == waitforInitialState ? 0 : 1, buffer, offset, count);
            }
        }

        /// <summary>Waits, under the lock, up to timeout milliseconds (-1: no limit) for a signal with edges on pin.</summary>
        private static Signal WaitForSignal(uint pin, int timeout)
        {
            Stopwatch waited = Stopwatch.StartNew();
            Signal signal;
            while ((!pins.TryGetValue(pin, out signal) || signal.Timings.Length == 0) &&
                   (timeout < 0 || waited.ElapsedMilliseconds < timeout))
            {
                global::System.Threading.Monitor.Wait(pins, timeout < 0 ? -1 : (int)Math.Max(1, timeout - waited.ElapsedMilliseconds));
            }
            return signal;
        }

        /// <summary>Copies the timings from first on into buffer, up to count, and leaves the pin at the signal's last level.</summary>
        private static int Capture(uint pin, Signal signal, int first, uint[] buffer, int offset, int count)
        {
            int captured = Math.Min(count, signal.Timings.Length - first);
            Array.Copy(signal.Timings, first, buffer, offset, captured);
            pins[pin] = new Signal { Level = signal.Level ^ (signal.Timings.Length % 2 == 1), Timings = new uint[0] };
            return captured;
        }
    }
}

// Stand-in for the board framework's Microsoft.SPOT.Hardware: the CPU's pin and channel numbers,
// the GPIO ports, SPI module names, the board's identity (SystemInfo), its analog pin map
// (HardwareProvider) and Utility.InsertValueIntoArray.
using System;

namespace Microsoft.SPOT.Hardware
{
    public static class Cpu
    {
        public enum Pin : int
        {
            GPIO_NONE = -1,
        }

        public enum AnalogChannel : int
        {
            ANALOG_NONE = -1,
            ANALOG_0 = 0,
            ANALOG_1 = 1,
            ANALOG_2 = 2,
            ANALOG_3 = 3,
        }

        public enum AnalogOutputChannel : int
        {
            ANALOG_OUTPUT_NONE = -1,
            ANALOG_OUTPUT_0 = 0,
        }
    }

    /// <summary>A GPIO pin reserved by a port until the port is disposed.</summary>
    public class Port : IDisposable
    {
        public enum ResistorMode
        {
            Disabled = 0,
            PullDown = 1,
            PullUp = 2,
        }

        public enum InterruptMode
        {
            InterruptNone = 0,
            InterruptEdgeLow = 1,
            InterruptEdgeHigh = 2,
            InterruptEdgeBoth = 3,
            InterruptEdgeLevelHigh = 4,
            InterruptEdgeLevelLow = 5,
        }

        private readonly Cpu.Pin _id;

        protected Port(Cpu.Pin portId)
        {
            _id = portId;
        }

        public Cpu.Pin Id
        {
            get { return _id; }
        }

        public virtual void Dispose()
        {
        }
    }

    public class InputPort : Port
    {
        public InputPort(Cpu.Pin portId, bool glitchFilter, ResistorMode resistor)
            : base(portId)
        {
        }
    }

    public class InterruptPort : InputPort
    {
        public InterruptPort(Cpu.Pin portId, bool glitchFilter, ResistorMode resistor, InterruptMode interrupt)
            : base(portId, glitchFilter, resistor)
        {
        }
    }

    public class OutputPort : Port
    {
        private bool _state;

        public OutputPort(Cpu.Pin portId, bool initialState)
            : base(portId)
        {
            _state = initialState;
        }

        public void Write(bool state)
        {
            _state = state;
        }
    }

    public class SPI
    {
        public enum SPI_module : int
        {
            SPI1 = 0,
            SPI2 = 1,
            SPI3 = 2,
            SPI4 = 3,
        }
    }

    public static class SystemInfo
    {
        public static class SystemID
        {
            /// <summary>The board's maker code; not 1, so the libraries' native event dispatchers are made.</summary>
            public static byte OEM
            {
                get { return 0; }
            }

            /// <summary>The board's model: 9 is the G400.</summary>
            public static byte Model
            {
                get { return 9; }
            }
        }
    }

    public class HardwareProvider
    {
        /// <summary>The stand-in board puts analog channel n on pin n + 43 (PB11 on).</summary>
        private const int FirstAnalogPin = 1 * 32 + 11;

        public static HardwareProvider HwProvider = new HardwareProvider();

        public Cpu.Pin GetAnalogPinForChannel(Cpu.AnalogChannel channel)
        {
            if (channel == Cpu.AnalogChannel.ANALOG_NONE) return Cpu.Pin.GPIO_NONE;
            return (Cpu.Pin)(FirstAnalogPin + (int)channel);
        }
    }

    public static class Utility
    {
        /// <summary>Writes the low size bytes of value into data at pos, least significant byte first.</summary>
        public static void InsertValueIntoArray(byte[] data, int pos, int size, uint value)
        {
            if (size != 1 && size != 2 && size != 4) throw new ArgumentException("size");
            for (int i = 0; i < size; i++)
            {
                data[pos + i] = (byte)(value >> (8 * i));
            }
        }
    }
}

// Firmware stand-in for the natives of RENVABEX.Premium.Hardware.LowLevel.AddressSpace and Register
// (001): one memory, little-endian as the board's processor, behind both.
using System.Collections.Generic;
using System.Reflection;
using RENVABEX.Premium.Hardware.LowLevel;

namespace Firmware
{
    public static class RENVABEX_Premium_Hardware_LowLevel_AddressSpace
    {
        /// <summary>The bytes written so far, by address; memory never written reads 0.</summary>
        private static readonly Dictionary<uint, byte> memory = new Dictionary<uint, byte>();

        internal static void Write(uint address, byte[] buffer, int offset, int count)
        {
            for (int i = 0; i < count; i++)
            {
                memory[address + (uint)i] = buffer[offset + i];
            }
        }

        internal static void Read(uint address, byte[] buffer, int offset, int count)
        {
            for (int i = 0; i < count; i++)
            {
                byte value;
                memory.TryGetValue(address + (uint)i, out value);
                buffer[offset + i] = value;
            }
        }

        internal static uint ReadWord(uint address)
        {
            byte[] word = new byte[4];
            Read(address, word, 0, 4);
            return (uint)(word[0] | word[1] << 8 | word[2] << 16 | word[3] << 24);
        }

        internal static void WriteWord(uint address, uint value)
        {
            Write(address, new byte[] { (byte)value, (byte)(value >> 8), (byte)(value >> 16), (byte)(value >> 24) }, 0, 4);
        }
    }

    public static class RENVABEX_Premium_Hardware_LowLevel_Register
    {
        /// <summary>The register's readonly address, which only the native constructor sets.</summary>
        private static readonly FieldInfo addressField = typeof(Register).GetField("address", BindingFlags.Instance | BindingFlags.NonPublic);

        private static uint AddressOf(Register register)
        {
            return (uint)addressField.GetValue(register);
        }

        internal static void _ctor(Register register, uint address)
        {
            addressField.SetValue(register, address);
        }

        internal static void Write(Register register, uint value)
        {
            RENVABEX_Premium_Hardware_LowLevel_AddressSpace.WriteWord(AddressOf(register), value);
        }

        internal static uint Read(Register register)
        {
            return RENVABEX_Premium_Hardware_LowLevel_AddressSpace.ReadWord(AddressOf(register));
        }

        internal static void SetBits(Register register, uint mask)
        {
            Write(register, Read(register) | mask);
        }

        internal static void ClearBits(Register register, uint mask)
        {
            Write(register, Read(register) & ~mask);
        }

        internal static void ToggleBits(Register register, uint mask)
        {
            Write(register, Read(register) ^ mask);
        }
    }
}

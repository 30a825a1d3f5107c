// Firmware stand-in for the XTEA natives of RENVABEX.Premium.System.XTEA (007) and RENVABEX.Utilities.Xtea
// (010): both hand on to the board's one XTEA computation below.
using System;
using System.Buffers.Binary;
using System.Reflection;

namespace Firmware
{
    /// <summary>
    /// XTEA: 64-bit blocks, a 16-byte key, 32 cycles; the key and each block read as big-endian words.
    /// </summary>
    internal static class XteaCipher
    {
        private const uint Delta = 0x9E3779B9;

        internal static void Run(byte[] key, bool encrypt, byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
        {
            if (count % 8 != 0) throw new ArgumentException("count must be a multiple of eight.");
            uint[] k = new uint[4];
            for (int i = 0; i < 4; i++)
            {
                k[i] = BinaryPrimitives.ReadUInt32BigEndian(new ReadOnlySpan<byte>(key, 4 * i, 4));
            }
            for (int block = 0; block < count; block += 8)
            {
                uint v0 = BinaryPrimitives.ReadUInt32BigEndian(new ReadOnlySpan<byte>(input, inputOffset + block, 4));
                uint v1 = BinaryPrimitives.ReadUInt32BigEndian(new ReadOnlySpan<byte>(input, inputOffset + block + 4, 4));
                if (encrypt)
                {
                    uint sum = 0;
                    for (int cycle = 0; cycle < 32; cycle++)
                    {
                        v0 += (((v1 << 4) ^ (v1 >> 5)) + v1) ^ (sum + k[sum & 3]);
                        sum += Delta;
                        v1 += (((v0 << 4) ^ (v0 >> 5)) + v0) ^ (sum + k[(sum >> 11) & 3]);
                    }
                }
                else
                {
                    uint sum = unchecked(Delta * 32);
                    for (int cycle = 0; cycle < 32; cycle++)
                    {
                        v1 -= (((v0 << 4) ^ (v0 >> 5)) + v0) ^ (sum + k[(sum >> 11) & 3]);
                        sum -= Delta;
                        v0 -= (((v1 << 4) ^ (v1 >> 5)) + v1) ^ (sum + k[sum & 3]);
                    }
                }
                BinaryPrimitives.WriteUInt32BigEndian(new Span<byte>(output, outputOffset + block, 4), v0);
                BinaryPrimitives.WriteUInt32BigEndian(new Span<byte>(output, outputOffset + block + 4, 4), v1);
            }
        }
    }

    public static class RENVABEX_Premium_System_XTEA
    {
        // The instance keeps its key in a private field, which the board's native reads directly.
        private static readonly FieldInfo KeyField =
            typeof(RENVABEX.Premium.System.XTEA).GetField("key", BindingFlags.Instance | BindingFlags.NonPublic);

        internal static void Encrypt(RENVABEX.Premium.System.XTEA instance, byte[] plainData, int plainDataOffset, byte[] encryptedData, int encryptedDataOffset, int dataCount)
        {
            XteaCipher.Run((byte[])KeyField.GetValue(instance), true, plainData, plainDataOffset, dataCount, encryptedData, encryptedDataOffset);
        }

        internal static void Decrypt(RENVABEX.Premium.System.XTEA instance, byte[] encryptedData, int encryptedDataOffset, byte[] plainData, int plainDataOffset, int dataCount)
        {
            XteaCipher.Run((byte[])KeyField.GetValue(instance), false, encryptedData, encryptedDataOffset, dataCount, plainData, plainDataOffset);
        }
    }

    public static class RENVABEX_Utilities_Xtea
    {
        internal static void NativeEncrypt(RENVABEX.Utilities.Xtea instance, byte[] inputData, int inputOffset, int inputCount, byte[] outputData, int outputOffset)
        {
            XteaCipher.Run(instance.Key, true, inputData, inputOffset, inputCount, outputData, outputOffset);
        }

        internal static void NativeDecrypt(RENVABEX.Utilities.Xtea instance, byte[] inputData, int inputOffset, int inputCount, byte[] outputData, int outputOffset)
        {
            XteaCipher.Run(instance.Key, false, inputData, inputOffset, inputCount, outputData, outputOffset);
        }
    }
}

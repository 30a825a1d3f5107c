/*
 * Holds a 16-byte key for XTEA block encryption and decryption, both done natively through the two
 * extern instance methods.
 */
using System;
using System.Runtime.CompilerServices;
using Microsoft.SPOT;

namespace RENVABEX.Premium.System
{
    public class XTEA
    {
        byte[] key = new byte[16];

        public XTEA(byte[] key)
        {
            // Any other length throws ArgumentException; copying the key means later changes to
            // the caller's array leave this instance unaffected.
            if (key.Length != 16)
                throw new ArgumentException();
            Array.Copy(key, this.key, 16);
        }

        [MethodImplAttribute(MethodImplOptions.InternalCall)]
        extern public void Encrypt(byte[] plainData, int plainDataOffset, byte[] encryptedData, int encryptedDataOffset, int dataCount);

        [MethodImplAttribute(MethodImplOptions.InternalCall)]
        extern public void Decrypt(byte[] encryptedData, int encryptedDataOffset, byte[] plainData, int plainDataOffset, int dataCount);
    }
}

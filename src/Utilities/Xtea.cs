/*
 * Holds a 16-byte key and passes whole 8-byte blocks to two routines that the runtime implements,
 * NativeEncrypt and NativeDecrypt. The key is copied in at construction, either from the caller or
 * from GenerateKey, and every read or write through Key copies it again, so the private array is
 * never shared with callers. Each Encrypt and Decrypt overload only checks its arguments and then
 * forwards to the native call. The single-array forms allocate an output as long as the input, the
 * two-array forms fill a caller's buffer from index 0, and the offset forms pass offsets and count
 * straight through.
 */
using System;

using System.Runtime.CompilerServices;

namespace RENVABEX.Utilities
{
    public class Xtea
    {
		/// <summary>
		/// Always exactly KeyLength bytes: allocated once in the constructor and afterwards only
		/// overwritten in place by the Key setter.
		/// </summary>
		private byte[] key;

        /// <summary>
        /// The runtime implements these rather than C#; the public overloads below check the
        /// arguments before calling them.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        private extern void NativeEncrypt(byte[] inputData, int inputOffset, int inputCount, byte[] outputData, int outputOffset);
        [MethodImpl(MethodImplOptions.InternalCall)]
        private extern void NativeDecrypt(byte[] inputData, int inputOffset, int inputCount, byte[] outputData, int outputOffset);

        /// <summary>
        /// Fixed at 16; the constructor and the Key setter check keys against it, and both
        /// GenerateKey methods size their arrays with it.
        /// </summary>
        public static int KeyLength { get { return 16; } }
        public byte[] Key
        {
            get
            {
                // Returns a fresh copy, so a caller that changes the returned array leaves this
                // instance's key unchanged.
                var clone = new byte[KeyLength];
                Array.Copy(key, clone, KeyLength);
                return clone;
            }
            set
            {
                if (value == null)
                    throw new ArgumentNullException("value");
                if (value.Length != KeyLength)
                    throw new ArgumentOutOfRangeException("value", "value must be exactly Xtea.KeyLength bytes long.");
                // Copies into the existing array instead of keeping value, so later changes to the
                // caller's array do not reach this instance.
                Array.Copy(value, this.key, KeyLength);
            }
        }

		/// <summary>
		/// Draws the key from the cryptographic random generator, then hands it to the checking
		/// constructor below, which copies it.
		/// </summary>
		public Xtea() : this(GenerateKey()) { }
		public Xtea(byte[] key)
        {
            if (key == null)
                throw new ArgumentNullException("key");
            if (key.Length != KeyLength)
                throw new ArgumentOutOfRangeException("key", "key must be exactly Xtea.KeyLength bytes long.");

            // Copied for the same reason as in the Key setter: the caller keeps ownership of the
            // array it passed.
            this.key = new byte[KeyLength];
            Array.Copy(key, this.key, KeyLength);
        }

		public static byte[] GenerateKey() { return global::System.Security.Cryptography.RandomNumberGenerator.GetBytes(KeyLength); }
		/// <summary>
		/// A seeded System.Random returns the same bytes for the same seed on a given runtime, so
		/// two calls with seed 42 give equal 16-byte keys.
		/// </summary>
		public static byte[] GenerateKey(int seed)
        {
            var rand = new Random(seed);
            var key = new byte[KeyLength];
            rand.NextBytes(key);
            return key;
        }

		public byte[] Encrypt(byte[] inputData)
		{
			if (inputData == null)
                throw new ArgumentNullException("inputData");
            // Only whole 8-byte blocks are accepted: a 24-byte input passes because 24 % 8 == 0,
            // while a 20-byte input throws.
            if (inputData.Length % 8 != 0)
                throw new ArgumentOutOfRangeException("inputData", "inputData.Length must be a multiple of eight and greater than zero.");

			// The output is exactly as long as the input, so an input of n blocks gives a result
			// of n blocks.
			var outputData = new byte[inputData.Length];
			NativeEncrypt(inputData, 0, inputData.Length, outputData, 0);
			return outputData;
		}
		public byte[] Decrypt(byte[] inputData)
        {
            if (inputData == null)
                throw new ArgumentNullException("inputData");
            if (inputData.Length % 8 != 0)
                throw new ArgumentOutOfRangeException("inputData", "inputData.Length must be a multiple of eight and greater than zero.");

            var outputData = new byte[inputData.Length];
			NativeDecrypt(inputData, 0, inputData.Length, outputData, 0);
			return outputData;
		}
        /// <summary>
        /// Fills a caller-owned buffer from index 0 with as many bytes as inputData holds.
        /// </summary>
        public void Encrypt(byte[] inputData, byte[] outputData)
        {
            if (inputData == null)
                throw new ArgumentNullException("inputData");
            if (outputData == null)
                throw new ArgumentNullException("outputData");
            if (inputData.Length % 8 != 0)
                throw new ArgumentOutOfRangeException("inputData", "inputData.Length must be a multiple of eight and greater than zero.");
            if (outputData.Length % 8 != 0)
                throw new ArgumentOutOfRangeException("outputData", "outputData.Length must be a multiple of eight and greater than zero.");

            NativeEncrypt(inputData, 0, inputData.Length, outputData, 0);
        }
        public void Decrypt(byte[] inputData, byte[] outputData)
        {
            if (inputData == null)
                throw new ArgumentNullException("inputData");
            if (outputData == null)
                throw new ArgumentNullException("outputData");
            if (inputData.Length % 8 != 0)
                throw new ArgumentOutOfRangeException("inputData", "inputData.Length must be a multiple of eight and greater than zero.");
            if (outputData.Length % 8 != 0)
                throw new ArgumentOutOfRangeException("outputData", "outputData.Length must be a multiple of eight and greater than zero.");

            NativeDecrypt(inputData, 0, inputData.Length, outputData, 0);
        }
        /// <summary>
        /// Processes inputCount bytes starting at inputData[inputOffset] into outputData from
        /// outputOffset. For example, offset 8 with count 16 handles the second and third 8-byte
        /// blocks.
        /// </summary>
        public void Encrypt(byte[] inputData, int inputOffset, int inputCount, byte[] outputData, int outputOffset)
        {
            if (inputData == null)
                throw new ArgumentNullException("inputData");
            if (outputData == null)
                throw new ArgumentNullException("outputData");
            if (inputCount % 8 != 0 || inputOffset < 0 || inputCount <= 0)
                throw new ArgumentOutOfRangeException("inputCount", "inputCount must be a multiple of eight and greater than zero.");
            if (inputOffset < 0)
                throw new ArgumentOutOfRangeException("inputOffset", "inputOffset must be greater than zero.");
            if (outputOffset < 0)
                throw new ArgumentOutOfRangeException("outputOffset", "outputOffset must be greater than zero.");

            NativeEncrypt(inputData, inputOffset, inputCount, outputData, outputOffset);
        }
        /// <summary>
        /// Same contract as the offset form of Encrypt, running the native routine in the other
        /// direction.
        /// </summary>
        public void Decrypt(byte[] inputData, int inputOffset, int inputCount, byte[] outputData, int outputOffset)
        {
            if (inputData == null)
                throw new ArgumentNullException("inputData");
            if (outputData == null)
                throw new ArgumentNullException("outputData");
            if (inputCount % 8 != 0 || inputOffset < 0 || inputCount <= 0)
                throw new ArgumentOutOfRangeException("inputCount", "inputCount must be a multiple of eight and greater than zero.");
            if (inputOffset < 0)
                throw new ArgumentOutOfRangeException("inputOffset", "inputOffset must be greater than zero.");
            if (outputOffset < 0)
                throw new ArgumentOutOfRangeException("outputOffset", "outputOffset must be greater than zero.");

            NativeDecrypt(inputData, inputOffset, inputCount, outputData, outputOffset);
        }
	}
}

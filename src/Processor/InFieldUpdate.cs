using System;
using System.Runtime.CompilerServices;
using Microsoft.SPOT;

namespace RENVABEX.Processor
{
	/// <summary>
	/// Load is allowed only for types passed to Initialize. FlashAndReset does not return normally,
	/// and Abort is needed before a second Initialize.
	/// </summary>
	public static class InFieldUpdate
	{
        ///<summary>
        ///The exception that is thrown when an InFieldUpdate.Initialize has failed.
        ///</summary>
        [Serializable]
        public class InitializationException : Exception
        {
            internal InitializationException() { }
            internal InitializationException(string message) : base(message) { }
            internal InitializationException(string message, Exception innerException) : base(message, innerException) { }
        }
        ///<summary>
        ///The exception that is thrown when an InFieldUpdate.Load has failed.
        ///</summary>
        [Serializable]
        public class LoadException : Exception
        {
            internal LoadException() { }
            internal LoadException(string message) : base(message) { }
            internal LoadException(string message, Exception innerException) : base(message, innerException) { }
        }
        ///<summary>
        ///The exception that is thrown when an InFieldUpdate.FlashAndReset has failed.
        ///</summary>
        [Serializable]
        public class FlashException : Exception
        {
            internal FlashException() { }
            internal FlashException(string message) : base(message) { }
            internal FlashException(string message, Exception innerException) : base(message, innerException) { }
        }

		[Flags]
		public enum Types
		{
            ///<summary>
            ///32-Bit firmware image. (Not FEZ).
            ///</summary>
            Firmware = 0x2,
            ///<summary>
            ///Managed application image data.
            ///</summary>
            Application = 0x4,
            ///<summary>
            ///Configuration file for the managed application.
            ///</summary>
            Configuration = 0x8
		}

        /// <summary>
        /// Whether or not InFieldUpdate has been initialized.
        /// </summary>
        static bool initialized;

        static InFieldUpdate()
        {
            initialized = false;
            initializedType = 0;
        }

        /// <summary>
        /// Prepares the collecting and flashing environment.
        /// </summary>
        /// <param name="type">The type to be collected or flashed. This can include multiple types.</param>
        /// <exception cref="InitializationException">thrown if the method call has failed.</exception>
        /// <exception cref="ArgumentException">thrown if the type provided is invalid.</exception>
        /// <exception cref="InvalidOperationException">thrown if Initialize is called multiple times.</exception>
        public static void Initialize(Types type)
        {
            // At least one known flag must be set; unknown bits along with a known one are still
            // accepted.
            if ((type & (Types.Firmware | Types.Application | Types.Configuration)) == 0) throw new ArgumentException("The type provided is invalid.", "type");
            // Abort is the only thing that clears this flag, so Initialize works once per Abort.
            if (initialized) throw new InvalidOperationException("You cannot call Initialize more than once.");
            // The state is set only after native success, so a failed call can be retried.
            if (!NativeInitialize(type)) throw new InitializationException();

            initializedType = type;
            initialized = true;
        }

        static Types initializedType;

        /// <summary>
        /// Preforms the statements necessary to collect and pack data.
        /// </summary>
        /// <param name="type">The type to be collected or flashed. This can include multiple types.</param>
        /// <param name="data">Byte-array holding the data to be loaded.</param>
        /// <param name="size">The amount of data to be sent.</param>
        /// <exception cref="ArgumentNullException">thrown if data is null.</exception>
        /// <exception cref="ArgumentOutOfRangeException">thrown if size is less than 0 or size is greater than the length of data.</exception>
        /// <exception cref="LoadException">thrown if the overall method fails.</exception>
        /// <exception cref="ArgumentException">thrown if type is not a single member of InfieldUpdate.Type.</exception>
        /// <exception cref="InvalidOperationException">thrown if data is loaded before the Initialize method.</exception>
        public static void Load(Types type, byte[] data, int size)
        {
            if (data == null) throw new ArgumentNullException("data");
            if (size <= 0 || size > data.Length) throw new ArgumentOutOfRangeException("size", "size must be greater than 0 and lesser than data.Length.");
            // Only single flags are allowed; a combination such as Application|Configuration is
            // rejected.
            if (type != Types.Application && type != Types.Firmware && type != Types.Configuration) 
                throw new ArgumentException("The type provided must be a single member of InfieldUpdate.Type.", "type");
            // The type must have been part of the Initialize call; for example, after
            // Initialize(Application), Load(Firmware) throws.
            if ((initializedType & type) == 0 || !initialized) throw new InvalidOperationException("You cannot load data before calling Initialize for this type.");

            if (!NativeLoad(type, data, size)) throw new LoadException();
        }

        /// <summary>
        /// Prepares the FEZ for hard resetting and in-field updating procedure.
        /// </summary>
        /// <exception cref="FlashException">thrown always.</exception>
        /// <exception cref="InvalidOperationException">thrown if called before Initialize.</exception>
		public static void FlashAndReset()
		{
			if (!initialized) throw new InvalidOperationException("You must call Initialize before calling FlashAndReset.");
			NativeFlashAndReset();
			// Reaching this line means the native flash returned without resetting the device, so
			// it is reported as a failure.
			throw new FlashException();
		}

        /// <summary>
        /// Resets and resubscribes heap and memory. (Must call Initialize again for future operations).
        /// </summary>
		public static void Abort()
		{
			// The managed state is cleared even if the native call fails, because its result is
			// ignored.
			NativeAbort();
            initialized = false;
            initializedType = 0;
		}

        /// <summary>
        /// Calculate the uint16 CRC of the image.
        /// </summary>
        /// <param name="type">The type to be collected or flashed. This can include multiple types.</param>
        /// <exception cref="ArgumentException">thrown if the type provided is invalid.</exception>
		public static ushort CalculateCrc(Types type)
		{
			// Does not require Initialize; it only checks that a single type flag is given.
			if (type != Types.Application && type != Types.Firmware && type != Types.Configuration) throw new ArgumentException("The type provided must be a single member of InfieldUpdate.Type.", "type");
			return NativeCalculateCRC16(type);
		}


        /// <summary>
        /// Internally imports a method to intialize the environment.
        /// </summary>
        /// <returns>Whether or not the operation succeeded.</returns>
        [MethodImpl(MethodImplOptions.InternalCall)]
        private static extern bool NativeInitialize(Types type);

        [MethodImpl(MethodImplOptions.InternalCall)]
		private static extern bool NativeLoad(Types type, byte[] data, int size);

        [MethodImpl(MethodImplOptions.InternalCall)]
		private static extern bool NativeFlashAndReset();

        [MethodImpl(MethodImplOptions.InternalCall)]
		private static extern bool NativeAbort();

        [MethodImpl(MethodImplOptions.InternalCall)]
		private static extern ushort NativeCalculateCRC16(Types type);
	}
}

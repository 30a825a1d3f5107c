/*
 * Drives a native system update as a session held in static state: Initialize registers update
 * type bits and activates it, Load hands one type's image to the native loader, and FlashAndReset
 * writes it and restarts the device. The status, the initialized type mask and the ready-to-flash
 * flag carry the session between calls. Abort ends it, and CalculateCRC asks the native side for
 * one type's CRC16. Every public method is synchronized on the type, so concurrent calls run one
 * at a time.
 */
namespace RENVABEX.Premium.System {
    using global::System; 
    using global::System.Runtime.CompilerServices; 
 
    public static class SystemUpdate {
		/// <summary>
		/// Number of low bits Load counts; the three update types occupy bits 1 to 3.
		/// </summary>
		private const int MAX_TYPE_SUPPORT = 4; 
		private static SystemUpdateStatus _ifuStatus; 
		private static SystemUpdateType _ifuType; 
        /// <summary>
        /// True after a successful Initialize or a Load whose native call succeeded; Load clears it
        /// on entry and Abort clears it, so a rejected or failed Load blocks FlashAndReset.
        /// </summary>
        private static bool _canUpdate = false; 
 
        /// <summary>
        /// Single-bit values, so types combine with |: Firmware | Config gives 0x0A.
        /// </summary>
        public enum SystemUpdateType : uint { 
            Firmware = 0x00000002, 
            Deployment = 0x00000004, 
            Config = 0x00000008 
        } 
 
        public enum SystemUpdateStatus : byte { 
            Inactive = 0, 
            Active = 1 
        } 
 
        [MethodImpl(MethodImplOptions.InternalCall)] 
        extern static private bool  SystemUpdateInitialize(SystemUpdateType ifutype); 
        [MethodImpl(MethodImplOptions.InternalCall)] 
        extern static private bool SystemUpdateLoad(SystemUpdateType ifutype, byte[] data, int size); 
        [MethodImpl(MethodImplOptions.InternalCall)] 
        extern static private bool SystemUpdateFlashAndReset(); 
        [MethodImpl(MethodImplOptions.InternalCall)] 
        extern static private bool SystemUpdateAbort(); 
        [MethodImpl(MethodImplOptions.InternalCall)] 
        extern static private ushort SystemUpdateCalculateCRC16(SystemUpdateType ifutype); 
 
        public static bool CanUpdate { 
            get { 
                return _canUpdate; 
            } 
        } 
 
        public static SystemUpdateStatus CurrentSystemUpdateStatus { 
            get { 
                return _ifuStatus; 
            } 
        } 
 
        public static SystemUpdateType CurrentSystemUpdateType { 
            get { 
                return _ifuType; 
            } 
        } 
 
		[MethodImpl(MethodImplOptions.Synchronized)] 
		public static void Initialize(SystemUpdateType ifutype) { 
			// Throws only when none of the three known bits is set: 0x01 is rejected, while
			// Firmware | Config passes.
			if ((ifutype & SystemUpdateType.Config) != SystemUpdateType.Config 
				&& ((ifutype & SystemUpdateType.Deployment) != SystemUpdateType.Deployment) 
				&& ((ifutype & SystemUpdateType.Firmware) != SystemUpdateType.Firmware)) { 
				throw new Exception("Invalid param. This type is not supported."); 
			} 
 
			if (_ifuStatus == SystemUpdateStatus.Active) { 
				throw new Exception("Initialize has already been called."); 
			} 
			 
			// On success the whole mask is stored, so several types can later be loaded one per
			// call; a false native result leaves the session inactive.
			_canUpdate = SystemUpdateInitialize(ifutype); 
			 
			if (_canUpdate) { 
				_ifuType = ifutype; 
				_ifuStatus = SystemUpdateStatus.Active; 
			} else { 
				throw new OutOfMemoryException(); 
			} 
		} 
 
		[MethodImpl(MethodImplOptions.Synchronized)] 
		public static void Load(SystemUpdateType ifutype, byte[] data, int size) { 
            // Cleared first so every exception below also leaves the session not ready to flash.
            _canUpdate = false; 
             
			if (data == null) { 
				throw new ArgumentNullException(); 
			} 
			 
			if (size <= 0) { 
				throw new Exception("Invalid param. Size should be larger than zero."); 
			} 
			 
			if (size > data.Length) { 
				throw new ArgumentOutOfRangeException(); 
			} 
 
			if ((ifutype & SystemUpdateType.Config) != SystemUpdateType.Config 
				&& ((ifutype & SystemUpdateType.Deployment) != SystemUpdateType.Deployment) 
				&& ((ifutype & SystemUpdateType.Firmware) != SystemUpdateType.Firmware)) { 
				throw new NotSupportedException();
			} 
 
			// While inactive the stored mask is 0, so loading before Initialize fails here.
			if ((_ifuType & ifutype) == 0) { 
				throw new Exception("You cannot load data before calling Initialize for this type."); 
			} 
			 
			int typeCount = 0; 
			 
			// Counts set bits 0 to 3: Deployment (0x04) counts 1 and proceeds, Firmware | Config
			// (0x0A) counts 2 and throws.
			for (int i = 0; i < MAX_TYPE_SUPPORT; i++) { 
				if ((((uint)ifutype >> i) & 1) != 0) { 
					typeCount++; 
				} 
			} 
			 
			if (typeCount == 0) { 
				throw new NotSupportedException(); 
			} else if (typeCount != 1) { 
				throw new Exception("Invalid param. Can not load multi type at the same time."); 
			} 
 
			if (_ifuStatus != SystemUpdateStatus.Active) { 
				throw new Exception("You cannot load data before calling Initialize."); 
			} 
             
            _canUpdate = SystemUpdateLoad(ifutype, data, size); 
        } 
 
        [MethodImpl(MethodImplOptions.Synchronized)] 
        public static void FlashAndReset() { 
            // Check update state 
            if (_ifuStatus != SystemUpdateStatus.Active) { 
                throw new Exception("You cannot flash your device before calling Initialize."); 
            } 
             
            if (!_canUpdate) { 
                throw new Exception("System is not ready for updating."); 
            } 
             
            // This will reboot the device if successful.  
            SystemUpdateFlashAndReset(); 
 
            // If we reach this point then something went wrong. 
            throw new Exception("Failed while flashing your device."); 
        } 
 
        [MethodImpl(MethodImplOptions.Synchronized)] 
        public static void Abort() { 
            // Session state resets only when the native abort succeeds; otherwise status stays
            // Active and Initialize keeps refusing to run.
            if (SystemUpdateAbort()) { 
                _ifuStatus = SystemUpdateStatus.Inactive; 
                _ifuType = 0; 
            } 
             
            _canUpdate = false; 
        } 
 
        /// <summary>
        /// Needs no active session; the checks accept exactly one known type bit, so Config |
        /// Deployment (0x0C) throws while Deployment alone (0x04) reaches the native CRC call.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)] 
        public static ushort CalculateCRC(SystemUpdateType ifutype) { 
            if ((ifutype & SystemUpdateType.Config) != SystemUpdateType.Config 
                && ((ifutype & SystemUpdateType.Deployment) != SystemUpdateType.Deployment) 
                && ((ifutype & SystemUpdateType.Firmware) != SystemUpdateType.Firmware)) { 
                throw new NotSupportedException(); 
            } 
 
            // No mixing the CRCs 
            if ((ifutype & SystemUpdateType.Config) == SystemUpdateType.Config) { 
                if ((ifutype & SystemUpdateType.Deployment) == SystemUpdateType.Deployment 
                    || (ifutype & SystemUpdateType.Firmware) == SystemUpdateType.Firmware) { 
                    throw new NotSupportedException(); 
                } 
            } 
            else if ((ifutype & SystemUpdateType.Deployment) == SystemUpdateType.Deployment) { 
                if ((ifutype & SystemUpdateType.Config) == SystemUpdateType.Config 
                    || (ifutype & SystemUpdateType.Firmware) == SystemUpdateType.Firmware) { 
                    throw new NotSupportedException(); 
                } 
            } 
            else if ((ifutype & SystemUpdateType.Firmware) == SystemUpdateType.Firmware) { 
                if ((ifutype & SystemUpdateType.Config) == SystemUpdateType.Config 
                    || (ifutype & SystemUpdateType.Deployment) == SystemUpdateType.Deployment) { 
                    throw new NotSupportedException(); 
                } 
            } 
 
            return SystemUpdateCalculateCRC16(ifutype); 
        } 
    }		 
}

/*
 * Defines the exception raised for network interface failures; it carries an ErrorCode value and
 * an optional message string, and the one-argument constructor sets the message to an empty string
 * rather than null.
 */
using System;
using Microsoft.SPOT;
namespace RENVABEX.Premium.Net {
    [Serializable]
    public class NetworkInterfaceExtensionException : Exception {
        /// <summary>
        /// The members use default numbering in declaration order, so UnknownNetworkInterface is 0
        /// and NotOpen is 17.
        /// </summary>
        public enum ErrorCode {
            UnknownNetworkInterface,
            ReservedInterface,
            AlreadyActivated,
            OtherInterfaceIsActivated,
            AlreadyDeactivated,
            AlreadyJoined,
            WrongSSID,
            AuthenticationFailed,
            InvalidChannel,
            UnKnownError,
            HardwareNotEnabled,
            HardwareCommunicationFailure,
            HardwareCommunicationTimeout,
            HardwareFirmwareVersionMismatch,
            HardwareFirmwareCorrupted,
            NotSupported,
            RequestTimeout,
            NotOpen
        }
        public ErrorCode errorCode;
        /// <summary>
        /// ErrorMsg is kept apart from Exception.Message, because neither constructor passes it to
        /// the base class.
        /// </summary>
        public string ErrorMsg;
        public NetworkInterfaceExtensionException(ErrorCode err) {
            errorCode = err;
            ErrorMsg = "";
        }
        public NetworkInterfaceExtensionException(ErrorCode err, string msg) {
            errorCode = err;
            ErrorMsg = msg;
        }
    }
}

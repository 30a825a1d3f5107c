/*
 * Signals that a USB operation timed out; the internal constructors mean only library code can
 * create it.
 */
using System;

namespace RENVABEX.Usb {
    [Serializable]
    public class OperationTimedOutException : Exception {
        internal OperationTimedOutException() { }
        internal OperationTimedOutException(string message) : base(message) { }
        internal OperationTimedOutException(string message, Exception innerException) : base(message, innerException) { }
    }
}

/*
 * Declares a private native hook, implemented by the runtime, taking one boolean.
 */
using System.Runtime.CompilerServices;

namespace RENVABEX.Processor {
    public static class Power {
        /// <summary>
        /// InternalCall means the runtime supplies the body.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        private extern static void SetEthernetOscillatorState(bool state);
    }
}

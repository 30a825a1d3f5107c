/*
 * Reads and changes a single SoC register through native code. The native constructor binds an
 * instance to one address. Write and Read then move whole uint values, while SetBits, ClearBits
 * and ToggleBits take a mask.
 */
namespace RENVABEX.Premium.Hardware.LowLevel
{
    /// <summary>
    /// A class that represents a register in the SoC.
    /// </summary>
    public class Register
    {
        /// <summary>
        /// Readonly and with no managed assignment, so only the native constructor sets it, and it
        /// cannot change afterward.
        /// </summary>
        private readonly uint address;

        /// <summary>
        /// The constructor has no managed body, so any check on the address is done by native code.
        /// </summary>
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public extern Register(uint address);

        /// <summary>
        /// Writes a value.
        /// </summary>
        /// <param name="value">Value to write.</param>
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public extern void Write(uint value);

        /// <summary>
        /// Reads a value.
        /// </summary>
        /// <returns>Value that is read.</returns>
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public extern uint Read();

        /// <summary>
        /// Sets bits on a register.
        /// </summary>
        /// <param name="mask">Bits to set.</param>
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public extern void SetBits(uint mask);

        /// <summary>
        /// Clears bits on a register.
        /// </summary>
        /// <param name="mask">Bits to clear.</param>
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public extern void ClearBits(uint mask);

        /// <summary>
        /// Toggles bits on a register.
        /// </summary>
        /// <param name="mask">Bits to toggle.</param> 
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public extern void ToggleBits(uint mask);
    }    
}

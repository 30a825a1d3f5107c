namespace RENVABEX.Premium.Hardware.LowLevel
{
    /// <summary>
    /// Direct access to various addresses in memory.
    /// </summary>
    public static class AddressSpace
    {
        /// <summary>
        /// Writes data to any address.
        /// </summary>
        /// <param name="address">Address to write data to.</param>
        /// <param name="buffer">Array of data to write.</param>
        /// <param name="offset">The index of the data array to begin writing data at.</param>
        /// <param name="count">The number of bytes to write from buffer.</param>
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public static extern void Write(uint address, byte[] buffer, int offset, int count);

        /// <summary>
        /// Reads data to any address.
        /// </summary>
        /// <param name="address">Address to read data from.</param>
        /// <param name="buffer">Array of data to store read data.</param>
        /// <param name="offset">The index of the data array to begin storing data at.</param>
        /// <param name="count">The number of bytes to read from buffer.</param>
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public static extern void Read(uint address, byte[] buffer, int offset, int count);
    }    
}

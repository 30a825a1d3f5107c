/*
 * Exposes an analog output channel whose every method, the constructor, finalizer and Dispose
 * included, is an InternalCall, so the runtime implements all behavior and this class declares
 * only the managed surface and its instance fields.
 */
namespace RENVABEX.Premium.Hardware
{
	public class AnalogOut : global::System.IDisposable
	{
	    // Fields
	    private byte channel;
	    /// <summary>
	    /// No managed code here reads or writes these four fields; only the native methods can.
	    /// </summary>
	    private byte disposed;
	    private int min;
	    private int max;

	    // Methods
		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
	    public extern void Dispose();
		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
	    extern ~AnalogOut();
		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
	    public extern AnalogOut(AnalogOut.Pin aout);
		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
	    public extern void SetLinearScale(int minValue, int maxValue);
		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
	    public extern void Set(int value);
		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
	    public extern void Set(byte[] data, int offset, int count, int dataRate);

	    // Nested Types
		public enum Pin : byte
		{
			/// <summary>
			/// Aout0, with value 0, is the only named pin the constructor can be given.
			/// </summary>
			Aout0 = 0x00,
		}
	}
}

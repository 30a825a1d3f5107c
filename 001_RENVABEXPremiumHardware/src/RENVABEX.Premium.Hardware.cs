namespace RENVABEX.Premium.Hardware
{
	public class AnalogOut : System.IDisposable
	{
	    // Fields
	    private byte channel;
	    private byte disposed;
	    private int min;
	    private int max;

	    // Methods
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
	    public extern void Dispose();
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
	    extern ~AnalogOut();
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
	    public extern AnalogOut(AnalogOut.Pin aout);
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
	    public extern void SetLinearScale(int minValue, int maxValue);
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
	    public extern void Set(int value);
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
	    public extern void Set(byte[] data, int offset, int count, int dataRate);

	    // Nested Types
		public enum Pin : byte
		{
			Aout0 = (byte)0x00,
		}
	}
}

/*
 * Adds native helpers to the partial Util class: flushing extended weak references, packing and
 * unpacking strings and floats in byte arrays, bitmap conversion, a generic driver call and
 * splitting a delimited byte line into floats. Each is an InternalCall extern, so buffer bounds
 * and return values are handled by the runtime.
 */
using System;
using System.Runtime.CompilerServices;
using Microsoft.SPOT;

namespace RENVABEX.Premium.System
{
    public static partial class Util
    {
        [MethodImplAttribute(MethodImplOptions.InternalCall)]
        extern public static void FlushExtendedWeakReferences();

        [MethodImplAttribute(MethodImplOptions.InternalCall)]
        extern static public void InsertValueIntoArray(String str, byte[] bytes, int offset, bool nullTerminate);

        [MethodImplAttribute(MethodImplOptions.InternalCall)]
        extern static public void InsertValueIntoArray(float f, byte[] buffer, int offset);

        [MethodImplAttribute(MethodImplOptions.InternalCall)]
        extern static public void ExtractValueFromArray(out float f, byte[] buffer, int offset);
        /// <summary>
        /// BPP_Type is the enum nested in the other part of Util, so it needs no qualifier here.
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.InternalCall)]
        extern static public void BitmapConvertBPP(byte[] bitmapBuffer, byte[] outputBuffer, BPP_Type bpp);
        [MethodImplAttribute(MethodImplOptions.InternalCall)]
        extern static public void BitmapToBMPFile(byte[] bitmapBuffer, int bitmapWidth, int bitmapHeight,
            byte[] outputFileBuffer);

        [MethodImplAttribute(MethodImplOptions.InternalCall)]
        extern public static int IOCTL(
            uint driverID,
            uint n1,
            uint n2,
            byte[] b1,
            byte[] b2,
            uint[] a);

        [MethodImplAttribute(MethodImplOptions.InternalCall)]
        extern public static int SplitToArray(
            byte[] line,
            int length,
            char delim,
            float[] values);
    }
}

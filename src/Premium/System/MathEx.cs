/*
 * Exposes double-precision math functions implemented natively by the runtime, alongside E and PI
 * constants. Every method is an InternalCall extern with no managed body, so argument checks and
 * results for out-of-domain input come entirely from the native side.
 */
using System.Runtime.CompilerServices;
using Microsoft.SPOT;

namespace RENVABEX.Premium.System
{
    public static class MathEx
    {
        /// <summary>
        /// Being const, E and PI are copied into calling assemblies at compile time, so changing
        /// them requires rebuilding those callers.
        /// </summary>
        public const double E = 2.718281828459045; // 0x4005bf0a8b145769
        public const double PI = 3.141592653589793; // 0x400921fb54442d18

        [MethodImplAttribute(MethodImplOptions.InternalCall)]
        extern public static double Cos(double d);

        [MethodImplAttribute(MethodImplOptions.InternalCall)]
        extern public static double Sin(double a);

        [MethodImplAttribute(MethodImplOptions.InternalCall)]
        extern public static double Tan(double a);

        [MethodImplAttribute(MethodImplOptions.InternalCall)]
        extern public static double Acos(double d);

        [MethodImplAttribute(MethodImplOptions.InternalCall)]
        extern public static double Asin(double d);

        [MethodImplAttribute(MethodImplOptions.InternalCall)]
        extern public static double Atan(double d);

        /// <summary>
        /// Argument order is y then x; passing a point as (x, y) swaps them.
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.InternalCall)]
        extern public static double Atan2(double y, double x);

        [MethodImplAttribute(MethodImplOptions.InternalCall)]
        extern public static double Cosh(double value);

        [MethodImplAttribute(MethodImplOptions.InternalCall)]
        extern public static double Sinh(double value);

        [MethodImplAttribute(MethodImplOptions.InternalCall)]
        extern public static double Tanh(double value);

        [MethodImplAttribute(MethodImplOptions.InternalCall)]
        extern public static double Pow(double x, double y);

        [MethodImplAttribute(MethodImplOptions.InternalCall)]
        extern public static double Sqrt(double d);

        [MethodImplAttribute(MethodImplOptions.InternalCall)]
        extern public static double Exp(double d);

        /// <summary>
        /// Log and Log10 are separate natives; a logarithm to any other base can be formed by
        /// dividing two results of either one.
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.InternalCall)]
        extern public static double Log(double d);

        [MethodImplAttribute(MethodImplOptions.InternalCall)]
        extern public static double Log10(double d);

        /// <summary>
        /// Ceiling, Floor, Round and Truncate return double rather than an integer type, so callers
        /// must still cast to get a whole-number index or count.
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.InternalCall)]
        extern public static double Ceiling(double a);

        [MethodImplAttribute(MethodImplOptions.InternalCall)]
        extern public static double Floor(double d);

        [MethodImplAttribute(MethodImplOptions.InternalCall)]
        extern public static double Round(double a);

        [MethodImplAttribute(MethodImplOptions.InternalCall)]
        extern public static double Truncate(double d);
    }
}

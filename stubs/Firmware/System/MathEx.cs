// Firmware stand-in for the natives of RENVABEX.Premium.System.MathEx (007): each hands on to System.Math.
namespace Firmware
{
    public static class RENVABEX_Premium_System_MathEx
    {
        internal static double Cos(double d)
        {
            return global::System.Math.Cos(d);
        }

        internal static double Sin(double a)
        {
            return global::System.Math.Sin(a);
        }

        internal static double Tan(double a)
        {
            return global::System.Math.Tan(a);
        }

        internal static double Acos(double d)
        {
            return global::System.Math.Acos(d);
        }

        internal static double Asin(double d)
        {
            return global::System.Math.Asin(d);
        }

        internal static double Atan(double d)
        {
            return global::System.Math.Atan(d);
        }

        internal static double Atan2(double y, double x)
        {
            return global::System.Math.Atan2(y, x);
        }

        internal static double Cosh(double value)
        {
            return global::System.Math.Cosh(value);
        }

        internal static double Sinh(double value)
        {
            return global::System.Math.Sinh(value);
        }

        internal static double Tanh(double value)
        {
            return global::System.Math.Tanh(value);
        }

        internal static double Pow(double x, double y)
        {
            return global::System.Math.Pow(x, y);
        }

        internal static double Sqrt(double d)
        {
            return global::System.Math.Sqrt(d);
        }

        internal static double Exp(double d)
        {
            return global::System.Math.Exp(d);
        }

        internal static double Log(double d)
        {
            return global::System.Math.Log(d);
        }

        internal static double Log10(double d)
        {
            return global::System.Math.Log10(d);
        }

        internal static double Ceiling(double a)
        {
            return global::System.Math.Ceiling(a);
        }

        internal static double Floor(double d)
        {
            return global::System.Math.Floor(d);
        }

        internal static double Round(double a)
        {
            return global::System.Math.Round(a);
        }

        internal static double Truncate(double d)
        {
            return global::System.Math.Truncate(d);
        }
    }
}

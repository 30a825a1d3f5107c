// Stand-in for the board framework's Microsoft.SPOT core types that the libraries use:
// Debug, EventArgs and Bitmap.
using System;

namespace Microsoft.SPOT
{
    public static class Debug
    {
        /// <summary>Prints the text as one line, as the board prints it to its debug port.</summary>
        public static void Print(string text)
        {
            Console.WriteLine(text);
        }
    }

    public class EventArgs
    {
    }

    /// <summary>
    /// A drawing surface that holds its pixels as the board does: 16 bits a pixel, 5-6-5, row by row.
    /// </summary>
    public class Bitmap
    {
        private readonly int _width;
        private readonly int _height;

        /// <summary>The pixels, Width * Height of them, for the firmware stand-in to read and write.</summary>
        internal readonly ushort[] Pixels;

        public Bitmap(int width, int height)
        {
            if (width <= 0 || height <= 0) throw new ArgumentOutOfRangeException(width <= 0 ? "width" : "height");
            _width = width;
            _height = height;
            Pixels = new ushort[width * height];
        }

        public int Width
        {
            get { return _width; }
        }

        public int Height
        {
            get { return _height; }
        }
    }
}

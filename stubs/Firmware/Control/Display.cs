// Firmware stand-in for the natives of RENVABEX.Processor.Display (010): the board's stored LCD and
// SPI display settings and touch pins.
namespace Firmware
{
    public static class RENVABEX_Processor_Display
    {
        /// <summary>LCD settings as the board stores them.</summary>
        public sealed class LcdSettings
        {
            public bool BootupMessages;
            public byte Rotation;
            public uint Width;
            public uint Height;
            public bool OutputEnableIsFixed;
            public bool OutputEnablePolarity;
            public bool HorizontalSyncPolarity;
            public bool VerticalSyncPolarity;
            public bool PixelPolarity;
            public byte HorizontalSyncPulseWidth;
            public byte HorizontalBackPorch;
            public byte HorizontalFrontPorch;
            public byte VerticalSyncPulseWidth;
            public byte VerticalBackPorch;
            public byte VerticalFrontPorch;
            public uint PixelClockRateKHz;
        }

        /// <summary>SPI display settings as the board stores them.</summary>
        public sealed class SpiSettings
        {
            public int Bpp;
            public int Rotation;
            public int ControlPin;
            public int BacklightPin;
            public int ResetPin;
            public int ChipSelectPin;
            public int SpiModule;
        }

        /// <summary>The other side: the stored LCD settings (none saved: all zero), which the board reads at start.</summary>
        public static LcdSettings Lcd = new LcdSettings();

        /// <summary>The other side: the stored SPI settings, null until saved.</summary>
        public static SpiSettings Spi;

        /// <summary>The other side: the touch pins: the YU and XL analog pins, YD, XR, then the YU and XL channels.</summary>
        public static uint[] TouchPins;

        internal static void NativeGetLcdConfiguration(
            out bool bootupMessages,
            out byte rotation,
            out uint width,
            out uint height,
            out bool outputEnableIsFixed,
            out bool outputEnablePolarity,
            out bool horizontalSyncPolarity,
            out bool verticalSyncPolarity,
            out bool pixelPolarity,
            out byte horizontalSyncPulseWidth,
            out byte horizontalBackPorch,
            out byte horizontalFrontPorch,
            out byte verticalSyncPulseWidth,
            out byte verticalBackPorch,
            out byte verticalFrontPorch,
            out uint pixelClockRateKHz)
        {
            LcdSettings lcd = Lcd;
            bootupMessages = lcd.BootupMessages;
            rotation = lcd.Rotation;
            width = lcd.Width;
            height = lcd.Height;
            outputEnableIsFixed = lcd.OutputEnableIsFixed;
            outputEnablePolarity = lcd.OutputEnablePolarity;
            horizontalSyncPolarity = lcd.HorizontalSyncPolarity;
            verticalSyncPolarity = lcd.VerticalSyncPolarity;
            pixelPolarity = lcd.PixelPolarity;
            horizontalSyncPulseWidth = lcd.HorizontalSyncPulseWidth;
            horizontalBackPorch = lcd.HorizontalBackPorch;
            horizontalFrontPorch = lcd.HorizontalFrontPorch;
            verticalSyncPulseWidth = lcd.VerticalSyncPulseWidth;
            verticalBackPorch = lcd.VerticalBackPorch;
            verticalFrontPorch = lcd.VerticalFrontPorch;
            pixelClockRateKHz = lcd.PixelClockRateKHz;
        }

        internal static bool NativeSetLcdConfiguration(
            bool bootupMessages,
            byte rotation,
            uint width,
            uint height,
            bool outputEnableIsFixed,
            bool outputEnablePolarity,
            bool horizontalSyncPolarity,
            bool verticalSyncPolarity,
            bool pixelPolarity,
            byte horizontalSyncPulseWidth,
            byte horizontalBackPorch,
            byte horizontalFrontPorch,
            byte verticalSyncPulseWidth,
            byte verticalBackPorch,
            byte verticalFrontPorch,
            uint pixelClockRateKHz)
        {
            Lcd = new LcdSettings
            {
                BootupMessages = bootupMessages,
                Rotation = rotation,
                Width = width,
                Height = height,
                OutputEnableIsFixed = outputEnableIsFixed,
                OutputEnablePolarity = outputEnablePolarity,
                HorizontalSyncPolarity = horizontalSyncPolarity,
                VerticalSyncPolarity = verticalSyncPolarity,
                PixelPolarity = pixelPolarity,
                HorizontalSyncPulseWidth = horizontalSyncPulseWidth,
                HorizontalBackPorch = horizontalBackPorch,
                HorizontalFrontPorch = horizontalFrontPorch,
                VerticalSyncPulseWidth = verticalSyncPulseWidth,
                VerticalBackPorch = verticalBackPorch,
                VerticalFrontPorch = verticalFrontPorch,
                PixelClockRateKHz = pixelClockRateKHz,
            };
            return true;
        }

        internal static bool NativeSetSpiConfiguration(int bpp, int rotation, int controlPin, int backlightPin, int resetPin, int chipSelectPin, int spiModule)
        {
            Spi = new SpiSettings
            {
                Bpp = bpp,
                Rotation = rotation,
                ControlPin = controlPin,
                BacklightPin = backlightPin,
                ResetPin = resetPin,
                ChipSelectPin = chipSelectPin,
                SpiModule = spiModule,
            };
            return true;
        }

        /// <summary>Display passes the two analog pins first and the two analog channels last.</summary>
        internal static bool NativeSetTouchPins(uint yu, uint xl, uint yd, uint xr, uint ya, uint xa)
        {
            TouchPins = new uint[] { yu, xl, yd, xr, ya, xa };
            return true;
        }
    }
}

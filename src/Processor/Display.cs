/*
 * Display keeps one shared, static copy of the display configuration that both this class and
 * native code use. The static constructor reads the stored LCD timing settings from native code
 * and fills in defaults for the SPI-only settings. Callers then change fields through the
 * properties, either one by one or in bulk with Populate. Nothing reaches native code until Save
 * or Disable runs. Save then sends either the LCD timing set or the SPI pin set, depending on
 * Type. SetTouchPins is separate: it goes straight to native code and uses none of the stored
 * fields.
 */
using System;
using System.Runtime.CompilerServices;
using Microsoft.SPOT.Hardware;
using RENVABEX.Utilities;

namespace RENVABEX.Processor
{
    /// <summary>
    /// Display is the central class for controlling display host features.
    /// </summary>
    public static class Display
    {
        /// <summary>
        /// The rotation of the screen.
        /// </summary>
        public enum Rotation : byte    
        {
            /// <summary>
            /// 0 deegres of rotation (default).
            /// </summary>
            Normal = 0,

            /// <summary>
            /// 90 deegres clockwise.
            /// </summary>
            Clockwise90 = 1,

            /// <summary>
            /// 180 deegres.
            /// </summary>
            Half = 2,

            /// <summary>
            /// 270 deegres clockwise.
            /// </summary>
            CounterClockwise90 = 3
        }

        /// <summary>
        /// Preset identifiers used only by Populate, where each value selects a fixed width, height
        /// and timing set. DisplayN18 is the only preset that switches Type to Spi.
        /// </summary>
        public enum RENVABEXDisplay
        {
            DisplayCP7 = 0,
            DisplayN7,
            DisplayT43,
            DisplayTE35,
            DisplayT35,
            DisplayN18,
        }

        /// <summary>
        /// Chooses the branch Save takes. Lcd sends the size, polarity and porch fields, and Spi
        /// sends Bpp, rotation, pins and module. Disable accepts only Lcd.
        /// </summary>
        public enum DisplayType
        {
            Lcd = 0,
            Spi,
        }

        /// <summary>
        /// Loaded from native configuration by the static constructor. Disable sets it to 0 before
        /// saving.
        /// </summary>
        private static uint width;
        
        private static uint height;
        
        private static bool outputEnableIsFixed;
        
        private static bool outputEnablePolarity;
        
        private static bool pixelPolarity;
        
        /// <summary>
        /// Save may lower this value to the ceiling for the running device model, and the lowered
        /// value stays here after Save returns.
        /// </summary>
        private static uint pixelClockRateKHz;
        
        private static bool horizontalSyncPolarity;
        
        private static byte horizontalSyncPulseWidth;
        
        private static byte horizontalBackPorch;
        
        private static byte horizontalFrontPorch;
        
        private static bool verticalSyncPolarity;
        
        private static byte verticalSyncPulseWidth;
        
        private static byte verticalBackPorch;
        
        private static byte verticalFrontPorch;

        /// <summary>
        /// Read from native configuration at startup and written back only by the LCD branch of
        /// Save.
        /// </summary>
        private static bool bootupMessages;
        /// <summary>
        /// Held as the enum but exchanged with native code as a byte. The constructor casts without
        /// checking, so this can hold an unnamed value until the property setter replaces it.
        /// </summary>
        private static Rotation rotation;

        /// <summary>
        /// The constructor sets this to the value cast from -1, not a named module. Only the SPI
        /// branch of Save passes it on, as an int.
        /// </summary>
        private static SPI.SPI_module spiModule;
        private static Cpu.Pin chipSelectPin;
        private static Cpu.Pin controlPin;
        private static Cpu.Pin backlightPin;
        private static Cpu.Pin resetPin;
        /// <summary>
        /// Used only by the SPI branch of Save. It defaults to BPP16_BGR_BE because the LCD
        /// configuration read does not supply it.
        /// </summary>
        private static Bitmaps.BitsPerPixel bpp;

        /// <summary>
        /// Set to Lcd by the constructor. It is changed by the Type setter and by Populate.
        /// </summary>
        private static DisplayType type;

        /// <summary>
        /// Fills every LCD field through out parameters, in the same order that
        /// NativeSetLcdConfiguration takes them. Only the static constructor calls it.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        private static extern void NativeGetLcdConfiguration(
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
            out uint pixelClockRateKHz);

        /// <summary>
        /// Its bool result is returned unchanged by Save, and through Save by Disable.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        private static extern bool NativeSetLcdConfiguration(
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
            uint pixelClockRateKHz);

        /// <summary>
        /// Takes every argument as an int. Save narrows Bpp and rotation to byte first, and the
        /// pins and module are cast straight to int.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        private static extern bool NativeSetSpiConfiguration(
            int bpp,
            int rotation,
            int controlPin,
            int backlightPin,
            int resetPin,
            int chipSelectPin,
            int spiModule);

        /// <summary>
        /// Receives the pin numbers for the two analog channels, then the two GPIO pins, then the
        /// raw channel numbers. SetTouchPins builds the arguments in that order.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        private static extern bool NativeSetTouchPins(uint yu, uint xl, uint yd, uint xr, uint ya, uint xa);


        /// <summary>
        /// type of display.
        /// </summary>
        public static RENVABEX.Processor.Display.DisplayType Type
        {
            get
            {
                return type;
            }
            set
            {
                type = value;
            }
        }

        /// <summary>
        /// Read only by the SPI branch of Save. The setter does no checking.
        /// </summary>
        public static SPI.SPI_module SpiModule
        {
            get
            {
                return spiModule;
            }
            set
            {
                spiModule = value;
            }
        }

        public static Cpu.Pin ChipSelectPin
        {
            get
            {
                return chipSelectPin;
            }
            set
            {
                chipSelectPin = value;
            }
        }

        /// <summary>
        /// Starts as GPIO_NONE. This pin, BacklightPin, ResetPin and ChipSelectPin are stored only
        /// here and are sent to native code by the SPI branch of Save.
        /// </summary>
        public static Cpu.Pin ControlPin
        {
            get
            {
                return controlPin;
            }
            set
            {
                controlPin = value;
            }
        }

        public static Cpu.Pin BacklightPin
        {
            get
            {
                return backlightPin;
            }
            set
            {
                backlightPin = value;
            }
        }

        public static Cpu.Pin ResetPin
        {
            get
            {
                return resetPin;
            }
            set
            {
                resetPin = value;
            }
        }

        public static Bitmaps.BitsPerPixel Bpp
        {
            get
            {
                return bpp;
            }
            set
            {
                bpp = value;
            }
        }

        /// <summary>
        /// LCD configuration parameter: Width of the LCD frame buffer in pixels and the LCD panel.
        /// </summary>
        public static uint Width
        {
            get
            {
                return width;
            }
            // There is no range check. The value is stored until Save passes it to native code,
            // and the LCD branch of Save is the only one that sends it.
            set
            {
                width = value;
            }
        }

        /// <summary>
        /// LCD configuration parameter: Height of the LCD frame buffer in pixels and the LCD panel.
        /// </summary>
        public static uint Height
        {
            get
            {
                return height;
            }
            set
            {
                height = value;
            }
        }

        /// <summary>
        /// LCD configuration parameter: Whether or not the OutputEnable pin is fixed asserted, and has no use. This 
        /// should typically be false unless the display said otherwise.
        /// </summary>
        public static bool OutputEnableIsFixed
        {
            get
            {
                return outputEnableIsFixed;
            }
            set
            {
                outputEnableIsFixed = value;
            }
        }

        /// <summary>
        /// LCD configuration parameter: The polarity of the OutputEnable pin.
        /// </summary>
        public static bool OutputEnablePolarity
        {
            get
            {
                return outputEnablePolarity;
            }
            set
            {
                outputEnablePolarity = value;
            }
        }

        /// <summary>
        /// LCD configuration parameter: The polarity of the HorizontalSynchro (HSync) signal.
        /// </summary>
        public static bool HorizontalSyncPolarity
        {
            get
            {
                return horizontalSyncPolarity;
            }
            set
            {
                horizontalSyncPolarity = value;
            }
        }

        /// <summary>
        /// LCD configuration parameter: The polarity of the VerticalSynchro (VSync) signal.
        /// </summary>
        public static bool VerticalSyncPolarity
        {
            get
            {
                return verticalSyncPolarity;
            }
            set
            {
                verticalSyncPolarity = value;
            }
        }

        /// <summary>
        /// LCD configuration parameter: The polarity of the Pixel (PXL) signal.
        /// </summary>
        public static bool PixelPolarity
        {
            get
            {
                return pixelPolarity;
            }
            set
            {
                pixelPolarity = value;
            }
        }

        /// <summary>
        /// LCD configuration parameter: The width of the HSync signal.
        /// </summary>
        public static byte HorizontalSyncPulseWidth
        {
            get
            {
                return horizontalSyncPulseWidth;
            }
            set
            {
                horizontalSyncPulseWidth = value;
            }
        }

        /// <summary>
        /// LCD configuration parameter: The HorizontalBackPorch (HBP) period.
        /// </summary>
        public static byte HorizontalBackPorch
        {
            get
            {
                return horizontalBackPorch;
            }
            set
            {
                horizontalBackPorch = value;
            }
        }

        /// <summary>
        /// LCD configuration parameter: The HorizontalFrontPorch (HFP) period.
        /// </summary>
        public static byte HorizontalFrontPorch
        {
            get
            {
                return horizontalFrontPorch;
            }
            set
            {
                horizontalFrontPorch = value;
            }
        }

        /// <summary>
        /// LCD configuration parameter: The width of the VSync signal.
        /// </summary>
        public static byte VerticalSyncPulseWidth
        {
            get
            {
                return verticalSyncPulseWidth;
            }
            set
            {
                verticalSyncPulseWidth = value;
            }
        }

        /// <summary>
        /// LCD configuration parameter: The VerticalBackPorch (VBP) period.
        /// </summary>
        public static byte VerticalBackPorch
        {
            get
            {
                return verticalBackPorch;
            }
            set
            {
                verticalBackPorch = value;
            }
        }

        /// <summary>
        /// LCD configuration parameter: The VerticalFrontPorch (VFP) period.
        /// </summary>
        public static byte VerticalFrontPorch
        {
            get
            {
                return verticalFrontPorch;
            }
            set
            {
                verticalFrontPorch = value;
            }
        }

        /// <summary>
        /// LCD configuration parameter: Pixel clock in kHz.
        /// </summary>
        public static uint PixelClockRateKHz
        {
            get
            {
                return pixelClockRateKHz;
            }
            // Save may overwrite what is set here. For example, 24000 set on an EMX becomes 18000
            // once Save runs.
            set
            {
                pixelClockRateKHz = value;
            }
        }

        /// <summary>
        /// Whether or not to show bootup messages.
        /// </summary>
        public static bool ShowBootupMessages
        {
            get
            {
                return bootupMessages;
            }
            set
            {
                bootupMessages = value;
            }
        }

        /// <summary>
        /// rotation of LCD 
        /// </summary>
        public static Rotation CurrentRotation
        {
            get
            {
                return rotation;
            }
            // Only the four named rotations get past the switch. For example, (Rotation)4 throws
            // ArgumentOutOfRangeException, and the stored rotation stays as it was.
            set
            {
                switch (value)
                {
                    case Rotation.Clockwise90:
                    case Rotation.CounterClockwise90:
                    case Rotation.Normal:
                    case Rotation.Half:
                        break;
                    default:
                        throw new ArgumentOutOfRangeException("value", "You must provide a valid rotation.");
                }
                rotation = value;
            }
        }

        /// <summary>
        /// Runs once, before Display is first used. Because it loads the stored LCD settings,
        /// calling Save without changing anything writes the same LCD values back, apart from any
        /// pixel clock clamp.
        /// </summary>
        static Display()
        {
            byte rot;

            // The out arguments bind straight to the static fields. Rotation goes through the
            // local byte because the field is an enum while the native call produces a byte.
            NativeGetLcdConfiguration(
                out bootupMessages,
                out rot,
                out width,
                out height,
                out outputEnableIsFixed,
                out outputEnablePolarity,
                out horizontalSyncPolarity,
                out verticalSyncPolarity,
                out pixelPolarity,
                out horizontalSyncPulseWidth,
                out horizontalBackPorch,
                out horizontalFrontPorch,
                out verticalSyncPulseWidth,
                out verticalBackPorch,
                out verticalFrontPorch,
                out pixelClockRateKHz);

            // This cast is unchecked. A byte outside 0–3 becomes an unnamed Rotation, which Save
            // later rejects with InvalidOperationException.
            rotation = (Rotation)rot;

            // The LCD read does not cover the SPI-side settings, so these defaults stand until a
            // caller changes them. Because Type starts as Lcd, Save takes the LCD branch by
            // default.
            bpp = Bitmaps.BitsPerPixel.BPP16_BGR_BE;
            type = DisplayType.Lcd;
            controlPin = Cpu.Pin.GPIO_NONE;
            backlightPin = Cpu.Pin.GPIO_NONE;
            resetPin = Cpu.Pin.GPIO_NONE;
            chipSelectPin = Cpu.Pin.GPIO_NONE;
            spiModule = (SPI.SPI_module)(-1);
        }

        /// <summary>
        /// Save current configurations to dataflash and disable.
        /// </summary>
        /// <returns>Whether or not it saved.</returns>
        public static bool Disable()
        {
            // Throws before anything is changed, so the stored width and height stay intact when
            // Type is Spi.
            if (Type != DisplayType.Lcd) throw new NotSupportedException("Disable is only supported on LCD displays.");
            // The zero dimensions stay in the static fields after the call, so a later Save also
            // sends 0 unless Width and Height are set again.
            Width = 0;
            Height = 0;
            return Save();
        }


        /// <returns>Whether or not it saved.</returns>
        public static bool Save()
        {
            // The CurrentRotation setter already rejects bad values, so this check catches an
            // unnamed rotation that came in through the constructor's unchecked cast.
            if (CurrentRotation != Rotation.Clockwise90 && CurrentRotation != Rotation.CounterClockwise90 &&
                CurrentRotation != Rotation.Half && CurrentRotation != Rotation.Normal)
                throw new InvalidOperationException("CurrentRotation is invalid.");

            // Starts at 0, so any device model not listed below keeps a ceiling of 0.
            var maxPixelRate = 0U;
            // Picks the highest allowed pixel clock in kHz for the running model. G30, G80 and
            // CerbFamily also get 0.
            switch ((DeviceType)Microsoft.SPOT.Hardware.SystemInfo.SystemID.Model)
            {
                case DeviceType.EMX: maxPixelRate = 18000; break;
                case DeviceType.G30: maxPixelRate = 0; break;
                case DeviceType.G80: maxPixelRate = 0; break;
                case DeviceType.G120: maxPixelRate = 25000; break;
                case DeviceType.G120E: maxPixelRate = 25000; break;
                case DeviceType.G400: maxPixelRate = 25000; break;
                case DeviceType.FEZHydra: maxPixelRate = 25000; break;
                case DeviceType.CerbFamily: maxPixelRate = 0; break;
            }

            // Clamps by writing back to the property. For example, 24000 on a G120 stays 24000, on
            // an EMX it becomes 18000, and on a model with ceiling 0 any nonzero rate becomes 0.
            // The clamp also runs when Type is Spi, even though that branch does not send the
            // clock.
            if (PixelClockRateKHz > maxPixelRate) PixelClockRateKHz = maxPixelRate;

            switch (Type)
            {
                case DisplayType.Lcd:
                    // Every LCD field is passed directly, in the same order
                    // NativeGetLcdConfiguration filled them. Rotation is cast back to its byte
                    // value.
                    return NativeSetLcdConfiguration(
                        bootupMessages,
                        (byte)rotation,
                        width,
                        height,
                        outputEnableIsFixed,
                        outputEnablePolarity,
                        horizontalSyncPolarity,
                        verticalSyncPolarity,
                        pixelPolarity,
                        horizontalSyncPulseWidth,
                        horizontalBackPorch,
                        horizontalFrontPorch,
                        verticalSyncPulseWidth,
                        verticalBackPorch,
                        verticalFrontPorch,
                        pixelClockRateKHz);
                case DisplayType.Spi:
                    // Width, Height and the timing fields are not sent on this branch. Only the
                    // pixel format, rotation, the four pins and the module reach native code.
                    return NativeSetSpiConfiguration(
                            (byte)Bpp,
                            (byte)CurrentRotation,
                            (int)ControlPin,
                            (int)BacklightPin,
                            (int)ResetPin,
                            (int)ChipSelectPin,
                            (int)SpiModule);
                // Reached when Type holds a value cast from outside the DisplayType enum.
                default: throw new InvalidOperationException("Type is invalid.");
            }
        }

        /// <summary>
        /// Only assigns properties and never calls Save, so the caller must call Save to apply the
        /// preset. Rotation, ShowBootupMessages, Bpp, the SPI pins and the module are left as they
        /// were.
        /// </summary>
        public static void Populate(RENVABEXDisplay display)
        {
            switch (display)
            {
                // DisplayCP7 and DisplayN7 assign identical values.
                case RENVABEXDisplay.DisplayCP7:
                    Width = 800;
                    Height = 480;
                    OutputEnableIsFixed = true;
                    OutputEnablePolarity = true;

                    PixelPolarity = false;
                    PixelClockRateKHz = 24000;

                    HorizontalSyncPolarity = true;
                    HorizontalSyncPulseWidth = 1;
                    HorizontalBackPorch = 46;
                    HorizontalFrontPorch = 16;

                    VerticalSyncPolarity = true;
                    VerticalSyncPulseWidth = 1;
                    VerticalBackPorch = 23;
                    VerticalFrontPorch = 7;

                    Type = DisplayType.Lcd;
                    break;

                case RENVABEXDisplay.DisplayN7:
                    Width = 800;
                    Height = 480;
                    OutputEnableIsFixed = true;
                    OutputEnablePolarity = true;

                    PixelPolarity = false;
                    PixelClockRateKHz = 24000;

                    HorizontalSyncPolarity = true;
                    HorizontalSyncPulseWidth = 1;
                    HorizontalBackPorch = 46;
                    HorizontalFrontPorch = 16;

                    VerticalSyncPolarity = true;
                    VerticalSyncPulseWidth = 1;
                    VerticalBackPorch = 23;
                    VerticalFrontPorch = 7;

                    Type = DisplayType.Lcd;
                    break;

                // DisplayTE35 and DisplayT35 differ only in their back porches: horizontal 29 vs
                // 27, and vertical 3 vs 8.
                case RENVABEXDisplay.DisplayTE35:
                    Width = 320;
                    Height = 240;
                    OutputEnableIsFixed = true;
                    OutputEnablePolarity = true;

                    PixelPolarity = true;
                    PixelClockRateKHz = 15000;

                    HorizontalSyncPolarity = false;
                    HorizontalSyncPulseWidth = 41;
                    HorizontalBackPorch = 29;
                    HorizontalFrontPorch = 51;

                    VerticalSyncPolarity = false;
                    VerticalSyncPulseWidth = 10;
                    VerticalBackPorch = 3;
                    VerticalFrontPorch = 16;

                    Type = DisplayType.Lcd;
                    break;

                case RENVABEXDisplay.DisplayT35:
                    Width = 320;
                    Height = 240;
                    OutputEnableIsFixed = true;
                    OutputEnablePolarity = true;

                    PixelPolarity = true;
                    PixelClockRateKHz = 15000;

                    HorizontalSyncPolarity = false;
                    HorizontalSyncPulseWidth = 41;
                    HorizontalBackPorch = 27;
                    HorizontalFrontPorch = 51;

                    VerticalSyncPolarity = false;
                    VerticalSyncPulseWidth = 10;
                    VerticalBackPorch = 8;
                    VerticalFrontPorch = 16;

                    Type = DisplayType.Lcd;
                    break;

                // This is the only preset that sets OutputEnableIsFixed to false.
                case RENVABEXDisplay.DisplayT43:
                    Width = 480;
                    Height = 272;
                    OutputEnableIsFixed = false;
                    OutputEnablePolarity = true;

                    PixelPolarity = false;
                    PixelClockRateKHz = 20000;

                    HorizontalSyncPolarity = false;
                    HorizontalSyncPulseWidth = 41;
                    HorizontalBackPorch = 2;
                    HorizontalFrontPorch = 2;

                    VerticalSyncPolarity = false;
                    VerticalSyncPulseWidth = 10;
                    VerticalBackPorch = 2;
                    VerticalFrontPorch = 2;

                    Type = DisplayType.Lcd;
                    break;
                // Sets only the dimensions and Type. The LCD timing fields keep their earlier
                // values, and since Save's SPI branch does not send Width or Height, these two
                // values go no further than this class.
                case RENVABEXDisplay.DisplayN18:
                    Width = 128;
                    Height = 160;

                    Type = DisplayType.Spi;
                    break;
                default:
                    throw new ArgumentOutOfRangeException("Invalid display specified.");
            }
        }

        /// <summary>
        /// Rejects ANALOG_NONE channels and GPIO_NONE pins before any hardware lookup. Nothing is
        /// stored in this class, and the native result is returned directly.
        /// </summary>
        public static bool SetTouchPins(Cpu.AnalogChannel yu, Cpu.AnalogChannel xl, Cpu.Pin yd, Cpu.Pin xr)
        {
            if (yu == Cpu.AnalogChannel.ANALOG_NONE) throw new ArgumentException("yu cannot be ANAlOG_NONE.", "yu");
            if (xl == Cpu.AnalogChannel.ANALOG_NONE) throw new ArgumentException("xl cannot be ANAlOG_NONE.", "xl");
            if (yd == Cpu.Pin.GPIO_NONE) throw new ArgumentException("yd cannot be GPIO_NONE.", "yd");
            if (xr == Cpu.Pin.GPIO_NONE) throw new ArgumentException("xr cannot be GPIO_NONE.", "xr");
            // The analog channels are turned into their pin numbers through the hardware provider.
            // The channels themselves are still passed to native code as well.
            var yuPin = HardwareProvider.HwProvider.GetAnalogPinForChannel(yu);
            var xlPin = HardwareProvider.HwProvider.GetAnalogPinForChannel(xl);

            return NativeSetTouchPins((uint)yuPin, (uint)xlPin, (uint)yd, (uint)xr, (uint)yu, (uint)xl);
        }
    }
}

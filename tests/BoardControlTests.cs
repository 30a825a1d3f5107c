/*
 * These tests drive the board's control classes: memory registers, the two watchdogs, power,
 * display settings and the two update APIs. Each test arranges board state by writing static
 * fields of the Firmware classes and checks the outcome by reading those fields back. Some classes
 * take their state in a static constructor; after the firmware fields change, those classes are
 * made to load it again through Restart. Much of this state is static and shared between tests.
 * The display tests that depend on stored settings therefore begin from StartDisplay, and several
 * tests undo watchdog or update changes in finally blocks.
 */
using System;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using Microsoft.SPOT.Hardware;
using RENVABEX.Premium.Hardware.LowLevel;
using RENVABEX.Premium.System;
using RENVABEX.Processor;
using Xunit;
using DisplayFirmware = Firmware.RENVABEX_Processor_Display;
using LowLevelWatchdog = RENVABEX.Premium.Hardware.LowLevel.Watchdog;
using LowLevelWatchdogFirmware = Firmware.RENVABEX_Premium_Hardware_LowLevel_Watchdog;
using ProcessorWatchdog = RENVABEX.Processor.Watchdog;
using ProcessorWatchdogFirmware = Firmware.RENVABEX_Processor_Watchdog;
using Power = RENVABEX.Premium.Hardware.LowLevel.Power;

namespace RENVABEX.Tests
{
    public class BoardControlTests
    {
        /// <summary>Runs a class's static constructor again, as the board's next start would.</summary>
        internal static void Restart(Type type)
        {
            // This makes sure the runtime's own one-time initialization of the type has already
            // happened, so the call emitted below is a second run of the constructor body and not
            // the first.
            RuntimeHelpers.RunClassConstructor(type.TypeHandle);
            // skipVisibility is true, so the emitted IL may call the private static constructor.
            // The type must declare a static constructor, because TypeInitializer is null
            // otherwise and the Emit call below would have nothing to call.
            DynamicMethod start = new DynamicMethod("Restart", null, Type.EmptyTypes, type.Module, true);
            ILGenerator il = start.GetILGenerator();
            il.Emit(OpCodes.Call, type.TypeInitializer);
            il.Emit(OpCodes.Ret);
            // Each call runs the whole constructor body again, so every static field it assigns is
            // assigned anew.
            start.Invoke(null, null);
        }

        /// <summary>Starts Display on a board whose store holds these LCD settings and no SPI settings.</summary>
        private static void StartDisplay(DisplayFirmware.LcdSettings stored)
        {
            DisplayFirmware.Lcd = stored;
            // With no SPI settings stored, the restarted Display reports an LCD type, as the first
            // display test checks.
            DisplayFirmware.Spi = null;
            Restart(typeof(Display));
        }

        [Fact]
        public void RegisterAndAddressSpaceShareOneMemory()
        {
            // The Register holds only an address, and its value lives in the memory that
            // AddressSpace reads. That is why a second Register built on the same address reads
            // the same word at the end.
            Register register = new Register(0x20001000);
            register.Write(0x000000F0);
            register.SetBits(0x00010001);
            register.ClearBits(0x00000030);
            // Trace: writing gives 0xF0, setting bits gives 0x000100F1, clearing 0x30 gives
            // 0x000100C1, and toggling bit 31 and the two low bits gives 0x800100C2.
            register.ToggleBits(0x80000003);
            Assert.Equal(0x800100C2u, register.Read());

            byte[] bytes = new byte[6];
            // The word's four bytes land in positions 1 to 4, lowest byte first (C2 00 01 80), and
            // positions 0 and 5 stay zero, so the word is stored little-endian.
            AddressSpace.Read(0x20001000, bytes, 1, 4);
            Assert.Equal(new byte[] { 0, 0xC2, 0x00, 0x01, 0x80, 0 }, bytes);

            // Writing two bytes at the address plus 2 replaces only the upper half-word. 0xAA goes
            // to bits 16–23 and 0x55 to bits 24–31, giving 0x55AA00C2.
            AddressSpace.Write(0x20001002, new byte[] { 0xAA, 0x55 }, 0, 2);
            Assert.Equal(0x55AA00C2u, register.Read());
            Assert.Equal(0x55AA00C2u, new Register(0x20001000).Read());
        }

        [Fact]
        public void LowLevelWatchdogRunsAndReportsTheResetCause()
        {
            // LastResetCause is read from the firmware on each access, so changing the firmware
            // value changes the very next read.
            LowLevelWatchdogFirmware.LastReset = LowLevelWatchdog.ResetCause.WatchdogReset;
            Assert.Equal(LowLevelWatchdog.ResetCause.WatchdogReset, LowLevelWatchdog.LastResetCause);
            LowLevelWatchdogFirmware.LastReset = LowLevelWatchdog.ResetCause.HardReset;
            Assert.Equal(LowLevelWatchdog.ResetCause.HardReset, LowLevelWatchdog.LastResetCause);

            LowLevelWatchdog.Enable(LowLevelWatchdog.MAX_TIMEOUT / 2);
            Assert.True(LowLevelWatchdogFirmware.Running);
            Assert.Equal(LowLevelWatchdog.MAX_TIMEOUT / 2, LowLevelWatchdogFirmware.Timeout);
            DateTime enabled = LowLevelWatchdogFirmware.LastKick;
            // The sleep puts the kick from ResetCounter at a later clock value than the kick taken
            // at Enable, so the strict greater-than check below cannot tie.
            Thread.Sleep(5);
            LowLevelWatchdog.ResetCounter();
            Assert.True(LowLevelWatchdogFirmware.LastKick > enabled);
            LowLevelWatchdog.Disable();
            Assert.False(LowLevelWatchdogFirmware.Running);
        }

        [Fact]
        public void ProcessorWatchdogReadsTheResetCauseAtStartAndRuns()
        {
            ProcessorWatchdogFirmware.LastReset = ProcessorWatchdog.ResetCause.Watchdog;
            // The processor watchdog takes the reset cause once, in its static constructor.
            Restart(typeof(ProcessorWatchdog));
            ProcessorWatchdogFirmware.LastReset = ProcessorWatchdog.ResetCause.Normal;
            // The firmware now says Normal, yet LastResetCause still reports Watchdog, unlike the
            // low-level watchdog, which reads the cause on every access.
            Assert.Equal(ProcessorWatchdog.ResetCause.Watchdog, ProcessorWatchdog.LastResetCause);

            ProcessorWatchdog.Enable(ProcessorWatchdog.MaxTimeoutPeriod);
            try
            {
                Assert.True(ProcessorWatchdogFirmware.Running);
                // The firmware keeps the timeout as a uint, so the expected value is cast to
                // match.
                Assert.Equal((uint)ProcessorWatchdog.MaxTimeoutPeriod, ProcessorWatchdogFirmware.Timeout);
                DateTime enabled = ProcessorWatchdogFirmware.LastKick;
                Thread.Sleep(5);
                ProcessorWatchdog.ResetCounter();
                Assert.True(ProcessorWatchdogFirmware.LastKick > enabled);
            }
            finally
            {
                // Disabling in finally keeps a failed assertion from leaving the shared watchdog
                // running for later tests.
                ProcessorWatchdog.Disable();
            }
            Assert.False(ProcessorWatchdogFirmware.Running);
            Assert.False(ProcessorWatchdog.Enabled);
        }

        [Fact]
        public void ProcessorWatchdogRefusesABadEnable()
        {
            // Zero and one past MaxTimeoutPeriod are both refused, and after both refusals the
            // watchdog has still not started.
            Assert.Throws<ArgumentOutOfRangeException>(() => ProcessorWatchdog.Enable(0));
            Assert.Throws<ArgumentOutOfRangeException>(() => ProcessorWatchdog.Enable(ProcessorWatchdog.MaxTimeoutPeriod + 1));
            Assert.False(ProcessorWatchdogFirmware.Running);

            ProcessorWatchdog.Enable(1000);
            try
            {
                // Enabling while already running throws and keeps the first timeout of 1000.
                Assert.Throws<InvalidOperationException>(() => ProcessorWatchdog.Enable(2000));
                Assert.Equal(1000u, ProcessorWatchdogFirmware.Timeout);
            }
            finally
            {
                ProcessorWatchdog.Disable();
            }
        }

        [Fact]
        public void ProcessorWatchdogDoesNotKickWhileDisabled()
        {
            ProcessorWatchdog.Enable(1000);
            ProcessorWatchdog.Disable();
            DateTime lastKick = ProcessorWatchdogFirmware.LastKick;
            Thread.Sleep(5);
            // A ResetCounter after Disable leaves the last kick time as it was. The sleep before
            // it makes any new kick show up as a different time.
            ProcessorWatchdog.ResetCounter();
            Assert.Equal(lastKick, ProcessorWatchdogFirmware.LastKick);
        }

        [Fact]
        public void HibernateWithoutWakeUpSourceReturnsAndWithOneResets()
        {
            // With no wake-up source Hibernate returns. With the RTC alarm and EINT0 set it ends
            // in BoardResetException, which these tests take as the sign of a board reset.
            Power.Hibernate(0);
            Assert.Throws<Firmware.BoardResetException>(() => Power.Hibernate(Power.WakeUpInterrupt.RTCAlarm | Power.WakeUpInterrupt.EINT0));
        }

        [Fact]
        public void EthernetOscillatorKeepsItsState()
        {
            // The firmware flag follows each call, first off and then on.
            Power.EthernetOscillatorEnable(false);
            Assert.False(Firmware.RENVABEX_Premium_Hardware_LowLevel_Power.EthernetOscillatorOn);
            Power.EthernetOscillatorEnable(true);
            Assert.True(Firmware.RENVABEX_Premium_Hardware_LowLevel_Power.EthernetOscillatorOn);
        }

        [Fact]
        public void DisplayStartsFromTheStoredSettingsAndSavesThemBack()
        {
            // A stored rotation of 2 is read as Rotation.Half. The back porch and pixel clock are
            // stored here so a later step can show they survive a save that does not touch them.
            StartDisplay(new DisplayFirmware.LcdSettings { Width = 320, Height = 240, Rotation = 2, BootupMessages = true, HorizontalBackPorch = 29, PixelClockRateKHz = 15000 });
            Assert.Equal(320u, Display.Width);
            Assert.Equal(Display.Rotation.Half, Display.CurrentRotation);
            Assert.True(Display.ShowBootupMessages);
            Assert.Equal(Display.DisplayType.Lcd, Display.Type);

            Display.Width = 480;
            Display.Height = 272;
            Display.CurrentRotation = Display.Rotation.Clockwise90;
            // Save writes Display's current settings to the store, and the Restart after it loads
            // them back.
            Assert.True(Display.Save());
            Restart(typeof(Display));
            Assert.Equal(480u, Display.Width);
            Assert.Equal(272u, DisplayFirmware.Lcd.Height);
            Assert.Equal(Display.Rotation.Clockwise90, Display.CurrentRotation);
            // The back porch of 29 and clock of 15000 come from the settings stored at start,
            // carried through the save and restart.
            Assert.Equal(29, Display.HorizontalBackPorch);
            Assert.Equal(15000u, DisplayFirmware.Lcd.PixelClockRateKHz);
        }

        [Fact]
        public void DisplaySaveCapsThePixelClockForTheG400()
        {
            StartDisplay(new DisplayFirmware.LcdSettings());
            // The DisplayCP7 preset sets a 24000 kHz clock, as its row in the theory below shows.
            // Raising it to 30000 and saving lowers it to 25000, both in Display and in the store.
            Display.Populate(Display.RENVABEXDisplay.DisplayCP7);
            Display.PixelClockRateKHz = 30000;
            Display.Save();
            Assert.Equal(25000u, Display.PixelClockRateKHz);
            Assert.Equal(25000u, DisplayFirmware.Lcd.PixelClockRateKHz);
        }

        [Theory]
        [InlineData(Display.RENVABEXDisplay.DisplayCP7, 800, 480, 24000, 46, 23, true)]
        [InlineData(Display.RENVABEXDisplay.DisplayN7, 800, 480, 24000, 46, 23, true)]
        [InlineData(Display.RENVABEXDisplay.DisplayT43, 480, 272, 20000, 2, 2, false)]
        [InlineData(Display.RENVABEXDisplay.DisplayTE35, 320, 240, 15000, 29, 3, true)]
        [InlineData(Display.RENVABEXDisplay.DisplayT35, 320, 240, 15000, 27, 8, true)]
        public void DisplayPopulatesAnLcdPresetForSave(Display.RENVABEXDisplay preset, uint width, uint height, uint clock, byte hbp, byte vbp, bool oeFixed)
        {
            StartDisplay(new DisplayFirmware.LcdSettings());
            Display.Populate(preset);
            Assert.True(Display.Save());
            DisplayFirmware.LcdSettings lcd = DisplayFirmware.Lcd;
            // Gathering the six stored values into one array checks a preset's whole row in a
            // single assertion.
            Assert.Equal(new object[] { width, height, clock, hbp, vbp, oeFixed },
                new object[] { lcd.Width, lcd.Height, lcd.PixelClockRateKHz, lcd.HorizontalBackPorch, lcd.VerticalBackPorch, lcd.OutputEnableIsFixed });
        }

        [Fact]
        public void DisplaySavesAnSpiPanelAndRefusesToDisableIt()
        {
            StartDisplay(new DisplayFirmware.LcdSettings());
            Display.Populate(Display.RENVABEXDisplay.DisplayN18);
            Display.ControlPin = (Cpu.Pin)10;
            Display.ChipSelectPin = (Cpu.Pin)12;
            Display.SpiModule = SPI.SPI_module.SPI2;
            Display.CurrentRotation = Display.Rotation.CounterClockwise90;
            Assert.True(Display.Save());
            DisplayFirmware.SpiSettings spi = DisplayFirmware.Spi;
            // Expected SPI record: 16-bit BGR big-endian pixels, rotation 3 for
            // CounterClockwise90, control pin 10, backlight and reset pins at -1 (the test sets
            // neither), chip select 12, and module 1 for SPI2.
            Assert.Equal(new[] { (int)Utilities.Bitmaps.BitsPerPixel.BPP16_BGR_BE, 3, 10, -1, -1, 12, 1 },
                new[] { spi.Bpp, spi.Rotation, spi.ControlPin, spi.BacklightPin, spi.ResetPin, spi.ChipSelectPin, spi.SpiModule });
            Assert.Equal(128u, Display.Width);

            // An SPI panel cannot be disabled; Disable throws instead of storing a zero size.
            Assert.Throws<NotSupportedException>(() => Display.Disable());
        }

        [Fact]
        public void DisplayDisableSavesAZeroSize()
        {
            StartDisplay(new DisplayFirmware.LcdSettings());
            Display.Populate(Display.RENVABEXDisplay.DisplayT43);
            // Disable stores a width and height of 0 but leaves the rest of the preset in place,
            // such as DisplayT43's 20000 kHz clock.
            Assert.True(Display.Disable());
            Assert.Equal(0u, DisplayFirmware.Lcd.Width);
            Assert.Equal(0u, DisplayFirmware.Lcd.Height);
            Assert.Equal(20000u, DisplayFirmware.Lcd.PixelClockRateKHz);
        }

        [Fact]
        public void DisplayRefusesAnInvalidRotation()
        {
            // A stored rotation of 7 loads at start without error. Save refuses it and leaves the
            // stored 7 untouched, and the setter rejects (Rotation)4 at once.
            StartDisplay(new DisplayFirmware.LcdSettings { Width = 320, Height = 240, Rotation = 7 });
            Assert.Throws<InvalidOperationException>(() => Display.Save());
            Assert.Equal(7, DisplayFirmware.Lcd.Rotation);
            Assert.Throws<ArgumentOutOfRangeException>(() => Display.CurrentRotation = (Display.Rotation)4);
        }

        [Fact]
        public void DisplaySetsTheTouchPins()
        {
            Assert.True(Display.SetTouchPins(Cpu.AnalogChannel.ANALOG_1, Cpu.AnalogChannel.ANALOG_3, (Cpu.Pin)20, (Cpu.Pin)21));
            // The stored record holds, in order, the pin numbers the hardware provider gives for
            // the two analog channels, the two digital pins, and the raw channel numbers 1 and 3.
            uint yuPin = (uint)HardwareProvider.HwProvider.GetAnalogPinForChannel(Cpu.AnalogChannel.ANALOG_1);
            uint xlPin = (uint)HardwareProvider.HwProvider.GetAnalogPinForChannel(Cpu.AnalogChannel.ANALOG_3);
            Assert.Equal(new uint[] { yuPin, xlPin, 20, 21, 1, 3 }, DisplayFirmware.TouchPins);

            // ANALOG_NONE in place of an analog channel, or GPIO_NONE in place of a digital pin,
            // is rejected with ArgumentException.
            Assert.Throws<ArgumentException>(() => Display.SetTouchPins(Cpu.AnalogChannel.ANALOG_NONE, Cpu.AnalogChannel.ANALOG_3, (Cpu.Pin)20, (Cpu.Pin)21));
            Assert.Throws<ArgumentException>(() => Display.SetTouchPins(Cpu.AnalogChannel.ANALOG_1, Cpu.AnalogChannel.ANALOG_3, (Cpu.Pin)20, Cpu.Pin.GPIO_NONE));
        }

        /// <summary>"123456789", whose CRC-16-CCITT from 0xFFFF is 0x29B1, in two parts.</summary>
        private static readonly byte[] part1 = Encoding.ASCII.GetBytes("12345"), part2 = Encoding.ASCII.GetBytes("6789");

        [Fact]
        public void InFieldUpdateLoadsInPartsAndFlashes()
        {
            // One session is opened for both types, and each type keeps its own buffer.
            InFieldUpdate.Initialize(InFieldUpdate.Types.Application | InFieldUpdate.Types.Configuration);
            try
            {
                InFieldUpdate.Load(InFieldUpdate.Types.Application, part1, part1.Length);
                // A count of 4 takes only "6789" from the five-byte array, so the trailing 0xEE
                // never reaches the buffer and the application data is exactly "123456789".
                InFieldUpdate.Load(InFieldUpdate.Types.Application, new byte[] { 0x36, 0x37, 0x38, 0x39, 0xEE }, 4);
                // Only the first two bytes of part2 ("67") are loaded for the configuration.
                InFieldUpdate.Load(InFieldUpdate.Types.Configuration, part2, 2);
                Assert.Equal(0x29B1, InFieldUpdate.CalculateCrc(InFieldUpdate.Types.Application));
                // FlashAndReset writes each loaded buffer and then ends in BoardResetException.
                // The ReadFlash checks below show that each type's bytes landed separately.
                Assert.Throws<Firmware.BoardResetException>(() => InFieldUpdate.FlashAndReset());
                Assert.Equal(Encoding.ASCII.GetBytes("123456789"), Firmware.RENVABEX_Processor_InFieldUpdate.ReadFlash(InFieldUpdate.Types.Application));
                Assert.Equal(Encoding.ASCII.GetBytes("67"), Firmware.RENVABEX_Processor_InFieldUpdate.ReadFlash(InFieldUpdate.Types.Configuration));
            }
            finally
            {
                // Abort closes the static session, so later tests can call Initialize again.
                InFieldUpdate.Abort();
            }
        }

        [Fact]
        public void InFieldUpdateKeepsItsRules()
        {
            // Before Initialize, both Load and FlashAndReset throw InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => InFieldUpdate.Load(InFieldUpdate.Types.Firmware, part1, 1));
            Assert.Throws<InvalidOperationException>(() => InFieldUpdate.FlashAndReset());

            InFieldUpdate.Initialize(InFieldUpdate.Types.Firmware | InFieldUpdate.Types.Application);
            try
            {
                // Inside a session, each of these throws: a second Initialize, a Load naming two
                // types at once, and a Load for a type not initialized.
                Assert.Throws<InvalidOperationException>(() => InFieldUpdate.Initialize(InFieldUpdate.Types.Firmware));
                Assert.Throws<ArgumentException>(() => InFieldUpdate.Load(InFieldUpdate.Types.Firmware | InFieldUpdate.Types.Application, part1, 1));
                Assert.Throws<InvalidOperationException>(() => InFieldUpdate.Load(InFieldUpdate.Types.Configuration, part1, 1));
                // With both types initialized but nothing loaded yet, FlashAndReset throws
                // FlashException.
                Assert.Throws<InFieldUpdate.FlashException>(() => InFieldUpdate.FlashAndReset());
                InFieldUpdate.Load(InFieldUpdate.Types.Firmware, part1, 1);

                InFieldUpdate.Abort();
                // After Abort the firmware CRC is 0xFFFF, the starting value with no data, so
                // Abort discarded the byte loaded just above.
                Assert.Equal(0xFFFF, InFieldUpdate.CalculateCrc(InFieldUpdate.Types.Firmware));
                InFieldUpdate.Initialize(InFieldUpdate.Types.Firmware);
                // A new session after Abort accepts data again. Loads append, so part1 then part2
                // give 0x29B1, the same CRC as the application buffer in the previous test.
                InFieldUpdate.Load(InFieldUpdate.Types.Firmware, part1, part1.Length);
                InFieldUpdate.Load(InFieldUpdate.Types.Firmware, part2, part2.Length);
                Assert.Equal(0x29B1, InFieldUpdate.CalculateCrc(InFieldUpdate.Types.Firmware));
            }
            finally
            {
                InFieldUpdate.Abort();
            }
        }

        [Fact]
        public void SystemUpdateLoadsInPartsAndFlashes()
        {
            SystemUpdate.Initialize(SystemUpdate.SystemUpdateType.Firmware);
            try
            {
                // Initialize moves the status from Inactive to Active.
                Assert.Equal(SystemUpdate.SystemUpdateStatus.Active, SystemUpdate.CurrentSystemUpdateStatus);
                SystemUpdate.Load(SystemUpdate.SystemUpdateType.Firmware, part1, part1.Length);
                SystemUpdate.Load(SystemUpdate.SystemUpdateType.Firmware, part2, part2.Length);
                Assert.Equal(0x29B1, SystemUpdate.CalculateCRC(SystemUpdate.SystemUpdateType.Firmware));
                Assert.True(SystemUpdate.CanUpdate);
                // FlashAndReset ends in BoardResetException, and the flash then holds the nine
                // loaded bytes.
                Assert.Throws<Firmware.BoardResetException>(() => SystemUpdate.FlashAndReset());
                Assert.Equal(Encoding.ASCII.GetBytes("123456789"), Firmware.RENVABEX_Premium_System_SystemUpdate.ReadFlash(SystemUpdate.SystemUpdateType.Firmware));
            }
            finally
            {
                SystemUpdate.Abort();
            }
        }

        [Fact]
        public void SystemUpdateKeepsItsRules()
        {
            // SystemUpdate reports its rule breaks as plain Exception. Assert.Throws<Exception>
            // matches that exact type only, so a derived exception type would fail these checks.
            Assert.Equal("You cannot load data before calling Initialize for this type.",
                Assert.Throws<Exception>(() => SystemUpdate.Load(SystemUpdate.SystemUpdateType.Deployment, part1, 1)).Message);
            Assert.Throws<Exception>(() => SystemUpdate.FlashAndReset());

            SystemUpdate.Initialize(SystemUpdate.SystemUpdateType.Deployment | SystemUpdate.SystemUpdateType.Config);
            try
            {
                Assert.Equal("Initialize has already been called.",
                    Assert.Throws<Exception>(() => SystemUpdate.Initialize(SystemUpdate.SystemUpdateType.Firmware)).Message);
                Assert.Equal("Invalid param. Can not load multi type at the same time.",
                    Assert.Throws<Exception>(() => SystemUpdate.Load(SystemUpdate.SystemUpdateType.Deployment | SystemUpdate.SystemUpdateType.Config, part1, 1)).Message);
                // A CRC over two types at once throws NotSupportedException instead of a plain
                // Exception.
                Assert.Throws<NotSupportedException>(() => SystemUpdate.CalculateCRC(SystemUpdate.SystemUpdateType.Deployment | SystemUpdate.SystemUpdateType.Config));
                // With Deployment and Config initialized and nothing loaded, FlashAndReset reports
                // the system as not ready.
                Assert.Equal("System is not ready for updating.", Assert.Throws<Exception>(() => SystemUpdate.FlashAndReset()).Message);

                SystemUpdate.Abort();
                // Abort returns the status to Inactive, which lets Initialize run again below.
                Assert.Equal(SystemUpdate.SystemUpdateStatus.Inactive, SystemUpdate.CurrentSystemUpdateStatus);
                SystemUpdate.Initialize(SystemUpdate.SystemUpdateType.Config);
                // A Config-only session with nothing loaded fails with a different message, a
                // flashing failure.
                Assert.Equal("Failed while flashing your device.", Assert.Throws<Exception>(() => SystemUpdate.FlashAndReset()).Message);
                SystemUpdate.Load(SystemUpdate.SystemUpdateType.Config, part1, part1.Length);
                SystemUpdate.Load(SystemUpdate.SystemUpdateType.Config, part2, part2.Length);
                Assert.Equal(0x29B1, SystemUpdate.CalculateCRC(SystemUpdate.SystemUpdateType.Config));
            }
            finally
            {
                // The session is static, so it is aborted even when an assertion fails.
                SystemUpdate.Abort();
            }
        }
    }
}

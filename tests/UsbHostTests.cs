/*
 * Checks the USB host side by driving simulated devices through the Host firmware hooks (Plug,
 * Unplug and the per-type Report, Send and Received calls) and watching what USBHostController and
 * the device classes raise and return. Each test instance subscribes to the three controller
 * events in its constructor and records them as text in a concurrent queue. Some events come from
 * device threads, so tests wait for entries through Logged instead of reading the queue at once.
 * Plug and PlugRaw put a device on port 1 and clear the log. Dispose unplugs every device and
 * removes the subscriptions, so the next test starts with an empty bus.
 */
using System;
using System.Collections.Concurrent;
using System.IO.Ports;
using System.Reflection;
using System.Threading;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using RENVABEX.Premium.System;
using RENVABEX.Premium.USBHost;
using Xunit;
using Host = Firmware.RENVABEX_Premium_USBHost_USBHostController;

namespace RENVABEX.Tests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so the constructor and Dispose bracket every
    /// test.
    /// </summary>
    public class UsbHostTests : IDisposable
    {
        /// <summary>
        /// Event records in arrival order; the queue is concurrent because handlers can run on
        /// device threads.
        /// </summary>
        private readonly ConcurrentQueue<string> log = new ConcurrentQueue<string>();

        public UsbHostTests()
        {
            USBHostController.DeviceConnectedEvent += Connected;
            USBHostController.DeviceDisconnectedEvent += Disconnected;
            USBHostController.DeviceBadConnectionEvent += BadConnection;
        }

        public void Dispose()
        {
            // Devices are unplugged before the handlers are removed, so nothing a test plugged in
            // outlives it.
            Host.UnplugAll();
            USBHostController.DeviceConnectedEvent -= Connected;
            USBHostController.DeviceDisconnectedEvent -= Disconnected;
            USBHostController.DeviceBadConnectionEvent -= BadConnection;
        }

        private void Connected(USBH_Device d)
        {
            log.Enqueue("connected " + Describe(d));
        }

        private void Disconnected(USBH_Device d)
        {
            log.Enqueue("disconnected " + d.ID);
        }

        private void BadConnection(USBH_Device d)
        {
            log.Enqueue("bad " + Describe(d));
        }

        private static string Describe(USBH_Device d)
        {
            // IDs are formatted as four hex digits, so vendor 0x46D becomes 046D, matching the
            // expected strings.
            return d.ID + " " + d.TYPE + " " + d.VENDOR_ID.ToString("X4") + ":" + d.PRODUCT_ID.ToString("X4") + " port " + d.PORT_NUMBER + " if " + d.INTERFACE_INDEX;
        }

        /// <summary>Plugs a device into port 1 and returns it as the host lists it, with the log cleared.</summary>
        private USBH_Device Plug(USBH_DeviceType type)
        {
            // Uses vendor 0x1234, product 0x5678, port 1 and interface 0. Clearing the log drops
            // the connect event so a test sees only what follows.
            uint id = Host.Plug(type, 0x1234, 0x5678, 1, 0);
            log.Clear();
            // Array.Find yields null if the controller does not list the ID.
            return Array.Find(USBHostController.GetDevices(), d => d.ID == id);
        }

        /// <summary>
        /// Stands for the board starting again: the host's InternalEvent registrations (device IDs from
        /// 100, disconnected 2, bad connection 3) go, the host waits to be started and USBHostController starts anew.
        /// </summary>
        private static void RestartBoard()
        {
            // InternalEvent is not public, so it is reached by name through reflection.
            Type internalEvent = typeof(USBHostController).Assembly.GetType("RENVABEX.Premium.System.InternalEvent");
            // A delegate over the same static dispatcher method compares equal to the registered
            // one, which lets UnregisterEvent match it.
            Delegate handler = Delegate.CreateDelegate(typeof(NativeEventHandler),
                typeof(USBHostController).GetMethod("nativeEventDispatcher_OnInterrupt", BindingFlags.Static | BindingFlags.NonPublic));
            // The one handler is unregistered under each of the three IDs in turn.
            foreach (uint id in new uint[] { 100, 2, 3 })
                internalEvent.GetMethod("UnregisterEvent").Invoke(null, new object[] { id, handler });
            Host.Restart();
            BoardControlTests.Restart(typeof(USBHostController));
        }

        /// <summary>Waits until the log holds count entries and returns them.</summary>
        private string[] Logged(int count)
        {
            // Waits at most 5 s; on timeout the failure message shows everything logged so far.
            Assert.True(SpinWait.SpinUntil(() => log.Count >= count, 5000), "logged: " + string.Join(" | ", log));
            string[] entries = log.ToArray();
            // Exactly count entries must be present, so a stray extra event fails the test.
            Assert.Equal(count, entries.Length);
            return entries;
        }

        [Fact]
        public void ControllerListsAPluggedDeviceUntilItIsUnplugged()
        {
            // Port 2 and interface 1 make Describe show values other than Plug's defaults.
            uint id = Host.Plug(USBH_DeviceType.Keyboard, 0x046D, 0xC31C, 2, 1);
            Assert.Equal(new[] { "connected " + id + " Keyboard 046D:C31C port 2 if 1" }, Logged(1));
            USBH_Device listed = Assert.Single(USBHostController.GetDevices());
            Assert.Equal("" + id + " Keyboard 046D:C31C port 2 if 1", Describe(listed));

            Host.Unplug(id);
            // The second entry is the disconnect; the first is still the connect.
            Assert.Equal("disconnected " + id, Logged(2)[1]);
            Assert.Empty(USBHostController.GetDevices());

            // A stick in the port at power-up is announced to the program's first subscription.
            RestartBoard();
            uint stick = Host.Plug(USBH_DeviceType.MassStorage, 0x0781, 0x5567, 1, 0);
            log.Clear();
            // Connected is subscribed only after the stick was plugged, yet the connect event
            // still arrives.
            USBHostController.DeviceConnectedEvent += Connected;
            Assert.Equal(new[] { "connected " + stick + " MassStorage 0781:5567 port 1 if 0" }, Logged(1));
            Assert.Equal(stick, Assert.Single(USBHostController.GetDevices()).ID);
        }

        [Fact]
        public void DeviceThatFailsToEnumerateRaisesBadConnectionWithItsPort()
        {
            Host.PlugFaulty(3);
            // A device that fails enumeration reports ID 0, type Unknown, vendor and product 0000,
            // interface 255 and its port, and it never appears in GetDevices.
            Assert.Equal(new[] { "bad 0 Unknown 0000:0000 port 3 if 255" }, Logged(1));
            Assert.Empty(USBHostController.GetDevices());
        }

        [Fact]
        public void ResetEnumeratesEveryDeviceAnewAndClearsTheLastError()
        {
            uint id = Host.Plug(USBH_DeviceType.Printer, 0x04B8, 0x0005, 1, 0);
            USBH_Printer printer = new USBH_Printer(Array.Find(USBHostController.GetDevices(), d => d.ID == id));
            Host.Unplug(id);
            // A wrapper outlives its device, and its calls throw InvalidOperationException once
            // the device is unplugged.
            Assert.Throws<InvalidOperationException>(() => printer.GetStatus());
            // Re-plugging the same printer gives the ID again, and the log is cleared so only
            // Reset's events are counted.
            uint again = Host.Plug(USBH_DeviceType.Printer, 0x04B8, 0x0005, 1, 0);
            log.Clear();

            USBHostController.Reset();

            string[] entries = Logged(2);
            USBH_Device listed = Assert.Single(USBHostController.GetDevices());
            // Reset reports the current device disconnected and then lists the same printer again
            // under a different ID.
            Assert.NotEqual(again, listed.ID);
            Assert.Equal(new[] { "disconnected " + again, "connected " + listed.ID + " Printer 04B8:0005 port 1 if 0" }, entries);
            // The failed GetStatus above precedes Reset, so this NoError follows an earlier
            // failure.
            Assert.Equal(USBH_ERROR.NoError, USBHostController.GetLastError());
        }

        [Fact]
        public void LastErrorTellsAnOfflineDeviceAndAStalledRequest()
        {
            USBH_Device device = Plug(USBH_DeviceType.Unknown);
            USBH_RawDevice raw = new USBH_RawDevice(device);
            // bmRequestType 0xC0 is a device-to-host vendor request. The simulated device stalls
            // it, so the call throws and GetLastError reports the stall.
            Assert.Throws<InvalidOperationException>(() => raw.SendSetupTransfer(0xC0, 0x01, 0, 0, new byte[4], 0, 4));
            Assert.Equal(USBH_ERROR.CompletionCode_Stall, USBHostController.GetLastError());

            Host.Unplug(device.ID);
            Assert.Throws<InvalidOperationException>(() => raw.GetDeviceDescriptor());
            Assert.Equal(USBH_ERROR.DeviceNotOnline, USBHostController.GetLastError());
        }

        [Fact]
        public void MouseRaisesItsEventsAndMovesTheCursorByScaleWithinBounds()
        {
            USBH_Device device = Plug(USBH_DeviceType.Mouse);
            USBH_Mouse mouse = new USBH_Mouse(device);
            mouse.MouseMove += (m, a) => log.Enqueue("move " + a.DeltaPosition.X + "," + a.DeltaPosition.Y + " to " + m.Cursor.X + "," + m.Cursor.Y);
            mouse.MouseWheel += (m, a) => log.Enqueue("wheel " + a.DeltaPosition.ScrollWheelValue);
            mouse.MouseDown += (m, a) => log.Enqueue("down " + a.ChangedButton + " " + a.ButtonState + " " + m.RightButton);
            mouse.MouseUp += (m, a) => log.Enqueue("up " + a.ChangedButton + " " + a.ButtonState);

            // Report arguments are the device ID, the X and Y deltas, the wheel, and the button
            // bits, where 0x02 is the right button.
            Firmware.RENVABEX_Premium_USBHost_USBH_Mouse.Report(device.ID, 3, -2, 0, 0);
            Firmware.RENVABEX_Premium_USBHost_USBH_Mouse.Report(device.ID, 0, 0, -1, 0x02);
            Firmware.RENVABEX_Premium_USBHost_USBH_Mouse.Report(device.ID, 0, 0, 0, 0);
            // A report raises a move only for a nonzero delta and a wheel event only for a nonzero
            // wheel. The cursor starts at 0,0, and RightButton already reads Pressed inside the
            // MouseDown handler.
            Assert.Equal(new[] { "move 3,-2 to 3,-2", "wheel -1", "down Right Pressed Pressed", "up Right Released" }, Logged(4));

            // Bounds run 0..50 in X and 0..40 in Y.
            mouse.SetCursorBounds(0, 50, 0, 40);
            mouse.SetCursor(45, 5);
            mouse.Scale(2);
            // Deltas are multiplied by the scale before clamping: 45 + 4*2 = 53 clamps to 50, and
            // 5 - 10*2 = -15 clamps to 0. The event still carries the raw 4,-10.
            Firmware.RENVABEX_Premium_USBHost_USBH_Mouse.Report(device.ID, 4, -10, 0, 0);
            Assert.Equal("move 4,-10 to 50,0", Logged(5)[4]);

            // Unplugged while its thread is between a move and a button press of the same report.
            mouse.MouseMove += (m, a) => Host.Unplug(device.ID);
            // Handlers run in subscription order, so the move is logged before the added handler
            // unplugs the device. From 50,0 a -5 delta at scale 2 gives 40,0. The left-button
            // press (0x01) in the same report is never raised, only the disconnect follows, and
            // the polling thread must stop within 2 s.
            Firmware.RENVABEX_Premium_USBHost_USBH_Mouse.Report(device.ID, -5, 0, 0, 0x01);
            Assert.Equal(new[] { "move -5,0 to 40,0", "disconnected " + device.ID }, Logged(7)[5..]);
            Assert.True(Host.PollingStopped(device.ID, 2000));
        }

        [Fact]
        public void KeyboardRaisesKeysAndCharactersShiftedAndKeepsKeyStates()
        {
            USBH_Device device = Plug(USBH_DeviceType.Keyboard);
            USBH_Keyboard keyboard = new USBH_Keyboard(device);
            keyboard.KeyDown += (k, a) => log.Enqueue("KeyDown " + a.Key + " " + (int)a.KeyAscii);
            keyboard.KeyUp += (k, a) => log.Enqueue("KeyUp " + a.Key + " " + (int)a.KeyAscii);
            keyboard.CharDown += (k, a) => log.Enqueue("CharDown " + a.KeyAscii);
            keyboard.CharUp += (k, a) => log.Enqueue("CharUp " + a.KeyAscii);

            // Report takes the device ID, the modifier byte, and then the pressed key codes.
            Firmware.RENVABEX_Premium_USBHost_USBH_Keyboard.Report(device.ID, 0, (byte)USBH_Key.A);
            Firmware.RENVABEX_Premium_USBHost_USBH_Keyboard.Report(device.ID, 0);
            Firmware.RENVABEX_Premium_USBHost_USBH_Keyboard.Report(device.ID, 0x20, (byte)USBH_Key.D1);
            // Each key raises KeyDown then CharDown, and on release KeyUp then CharUp. Modifier
            // 0x20, right Shift, raises a KeyDown of its own with ASCII 0 and no Char event, and
            // it shifts D1 to '!' (33).
            Assert.Equal(new[] { "KeyDown A 97", "CharDown a", "KeyUp A 97", "CharUp a", "KeyDown RightShift 0", "KeyDown D1 33", "CharDown !" }, Logged(7));

            // Key states stay after the events: keys in the last report read Down and the others
            // read Up.
            Assert.Equal(USBH_KeyState.Down, keyboard.GetKeyState(USBH_Key.RightShift));
            Assert.Equal(USBH_KeyState.Down, keyboard.GetKeyState(USBH_Key.D1));
            Assert.Equal(USBH_KeyState.Up, keyboard.GetKeyState(USBH_Key.A));
            Assert.Equal(USBH_KeyState.Up, keyboard.GetKeyState(USBH_Key.LeftShift));
        }

        [Fact]
        public void JoystickRaisesAxesHatAndButtonsOnItsCursorBounds()
        {
            USBH_Device device = Plug(USBH_DeviceType.Joystick);
            USBH_Joystick joystick = new USBH_Joystick(device);
            Assert.Equal((USBH_JoystickCapabilities)0x3F, joystick.Capabilities);
            joystick.JoystickXYMove += (j, a) => log.Enqueue("xy " + j.Cursor.X + "," + j.Cursor.Y);
            joystick.JoystickXY2Move += (j, a) => log.Enqueue("xy2 " + j.Cursor2.X + "," + j.Cursor2.Y);
            joystick.HatSwitchPress += (j, a) => log.Enqueue("hat " + j.HatSwitch);
            joystick.JoystickButtonDown += (j, a) => log.Enqueue("down " + a.ChangedButton + " " + a.ButtonState);
            joystick.JoystickButtonUp += (j, a) => log.Enqueue("up " + a.ChangedButton + " " + a.ButtonState);
            // X is bounded to -100..100 and Y to 0..10.
            joystick.SetCursorBounds(-100, 100, 0, 10);

            // Arguments are the ID, X, Y, second X, second Y, the hat and the button bits. X 255
            // gives -100 + 255*200/255 = 100, and Y 51 gives 51*10/255 = 2. The second stick comes
            // through unscaled as 10,20, and bit 2 presses button 2.
            Firmware.RENVABEX_Premium_USBHost_USBH_Joystick.Report(device.ID, 255, 51, 10, 20, USBH_JoystickHatSwitch.Direction_Right, 1u << 2);
            Assert.Equal(new[] { "xy 100,2", "xy2 10,20", "hat Direction_Right", "down 2 Pressed" }, Logged(4));
            Assert.Equal(USBH_JoystickButtonState.Pressed, joystick.GetButtonState(2));
            Assert.Equal(USBH_JoystickButtonState.Released, joystick.GetButtonState(0));

            // Only changed inputs raise events. X moves to -100 with Y still 2, the unchanged
            // second stick raises no xy2 event, the hat goes to None and button 2 is released.
            Firmware.RENVABEX_Premium_USBHost_USBH_Joystick.Report(device.ID, 0, 51, 10, 20, USBH_JoystickHatSwitch.Direction_None, 0);
            Assert.Equal(new[] { "xy -100,2", "hat Direction_None", "up 2 Released" }, Logged(7)[4..]);
            Assert.Equal(USBH_JoystickButtonState.Released, joystick.GetButtonState(2));
        }

        [Fact]
        public void PrinterTakesDataReportsStatusAndResetDropsWhatItHasNotPrinted()
        {
            USBH_Device device = Plug(USBH_DeviceType.Printer);
            USBH_Printer printer = new USBH_Printer(device);
            byte[] page = { 0x1B, 0x40, (byte)'H', (byte)'i', 0x0C };

            // SendData takes the buffer, offset, count and a timeout in that order and returns the
            // bytes sent; offset 1 skips the 0x1B.
            Assert.Equal(4, printer.SendData(page, 1, 4, 1000));
            // Print returns what the simulated printer has received.
            Assert.Equal(new byte[] { 0x40, (byte)'H', (byte)'i', 0x0C }, Firmware.RENVABEX_Premium_USBHost_USBH_Printer.Print(device.ID));

            Assert.Equal(USBH_PrinterStatus.NoError | USBH_PrinterStatus.Selected, printer.GetStatus());
            Firmware.RENVABEX_Premium_USBHost_USBH_Printer.SetStatus(device.ID, USBH_PrinterStatus.PaperEmpty);
            Assert.Equal(USBH_PrinterStatus.PaperEmpty, printer.GetStatus());

            // The whole page is sent and Reset follows at once, so the simulated printer ends with
            // nothing printed.
            printer.SendData(page, 0, page.Length, -1);
            printer.Reset();
            Assert.Empty(Firmware.RENVABEX_Premium_USBHost_USBH_Printer.Print(device.ID));
        }

        [Fact]
        public void SerialWritesReadsShortAfterTheTimeoutAndKeepsItsSettings()
        {
            USBH_Device device = Plug(USBH_DeviceType.Serial_FTDI);
            USBH_SerialUSB serial = new USBH_SerialUSB(device, 9600, Parity.None, 8, StopBits.One);
            // Write copies from offset 1, so the device receives 2, 3 and 4.
            Assert.Equal(3, serial.Write(new byte[] { 1, 2, 3, 4 }, 1, 3));
            Assert.Equal(new byte[] { 2, 3, 4 }, Firmware.RENVABEX_Premium_USBHost_USBH_SerialUSB.Received(device.ID));

            Firmware.RENVABEX_Premium_USBHost_USBH_SerialUSB.Send(device.ID, 7, 8, 9);
            byte[] buffer = new byte[5];
            serial.ReadTimeout = 50;
            // Only 3 bytes are pending for a 4-byte request. Read returns them after ReadTimeout,
            // filling from index 1 and leaving indices 0 and 4 untouched.
            Assert.Equal(3, serial.Read(buffer, 1, 4));
            Assert.Equal(new byte[] { 0, 7, 8, 9, 0 }, buffer);

            Assert.Equal(9600, serial.Baudrate);
            Assert.Equal(StopBits.One, serial.StopBits);
            // Each setting changed after construction reads back as set.
            serial.Baudrate = 115200;
            serial.DataBits = 7;
            serial.Parity = Parity.Even;
            serial.StopBits = StopBits.Two;
            serial.Handshake = Handshake.RequestToSend;
            Assert.Equal("115200 7 Even Two RequestToSend", serial.Baudrate + " " + serial.DataBits + " " + serial.Parity + " " + serial.StopBits + " " + serial.Handshake);
        }

        [Fact]
        public void SerialDiscardsItsBuffersAndFlushWaitsUntilTheDeviceTookTheData()
        {
            USBH_Device device = Plug(USBH_DeviceType.Serial_CDC);
            USBH_SerialUSB serial = new USBH_SerialUSB(device, 9600, Parity.None, 8, StopBits.One);
            Firmware.RENVABEX_Premium_USBHost_USBH_SerialUSB.Send(device.ID, 1, 2);
            // DiscardInBuffer drops the two received bytes, so a read with a zero timeout returns
            // 0.
            serial.DiscardInBuffer();
            serial.ReadTimeout = 0;
            Assert.Equal(0, serial.Read(new byte[2], 0, 2));

            // While the device is busy, written bytes stay in the output buffer, so
            // DiscardOutBuffer can drop the 3 before it is taken.
            Firmware.RENVABEX_Premium_USBHost_USBH_SerialUSB.SetBusy(device.ID, true);
            serial.Write(new byte[] { 3 }, 0, 1);
            serial.DiscardOutBuffer();
            serial.Write(new byte[] { 4, 5 }, 0, 2);
            Thread flush = new Thread(() => serial.Flush());
            flush.Start();
            // Join(100) returning false shows Flush is still waiting on the busy device; once busy
            // is cleared it returns, and only 4 and 5 have reached the device.
            Assert.False(flush.Join(100));
            Firmware.RENVABEX_Premium_USBHost_USBH_SerialUSB.SetBusy(device.ID, false);
            Assert.True(flush.Join(5000));
            Assert.Equal(new byte[] { 4, 5 }, Firmware.RENVABEX_Premium_USBHost_USBH_SerialUSB.Received(device.ID));
        }

        /// <summary>
        /// Descriptor bytes the raw device hands back; the field values are spelled out by the
        /// assertions in RawDeviceParsesItsDeviceAndConfigurationDescriptors.
        /// </summary>
        private static readonly byte[] DeviceDescriptor = { 18, 1, 0x00, 0x02, 0xFF, 0, 0, 64, 0x34, 0x12, 0x78, 0x56, 0x00, 0x01, 1, 2, 3, 1 };

        /// <summary>
        /// A 41-byte configuration: one interface, its class descriptor and two endpoints.
        /// </summary>
        private static readonly byte[] Configuration =
        {
            9, 2, 41, 0, 1, 1, 0, 0x80, 50,
            9, 4, 0, 0, 2, 3, 0, 0, 0,
            9, 0x21, 0x11, 0x01, 0, 1, 0x22, 0x3F, 0,
            7, 5, 0x81, 3, 8, 0, 10,
            7, 5, 0x02, 2, 64, 0, 0,
        };

        /// <summary>
        /// Loads both tables into the simulated device, so descriptor requests made through the
        /// wrapper return them.
        /// </summary>
        private USBH_RawDevice PlugRaw()
        {
            USBH_RawDevice raw = new USBH_RawDevice(Plug(USBH_DeviceType.Unknown));
            Firmware.RENVABEX_Premium_USBHost_USBH_RawDevice.SetDescriptors(raw.ID, DeviceDescriptor, Configuration);
            return raw;
        }

        [Fact]
        public void RawDeviceParsesItsDeviceAndConfigurationDescriptors()
        {
            USBH_RawDevice raw = PlugRaw();
            USBH_Descriptors.Device device = raw.GetDeviceDescriptor();
            // Multi-byte fields are read little-endian, so bytes 0x34 0x12 give idVendor 1234.
            Assert.Equal("0200 1234:5678 0100 64 1", device.bcdUSB.ToString("X4") + " " + device.idVendor.ToString("X4") + ":" + device.idProduct.ToString("X4") + " " + device.bcdDevice.ToString("X4") + " " + device.bMaxPacketSize0 + " " + device.bNumConfigurations);

            USBH_Descriptors.Configuration config = raw.GetConfigurationDescriptors(0);
            Assert.Equal(41, config.wTotalLength);
            // The class descriptor lying between the interface and its endpoints is attached to
            // the interface, so the configuration's own auxiliary list stays empty.
            Assert.Empty(config.auxiliaryDescriptors);
            USBH_Descriptors.Interface hid = Assert.Single(config.interfaces);
            Assert.Equal(3, hid.bInterfaceClass);
            USBH_Descriptors.Auxiliary classDescriptor = Assert.Single(hid.auxiliaryDescriptors);
            Assert.Equal(0x21, classDescriptor.bDescriptorType);
            // The payload holds only the bytes after the length and type bytes.
            Assert.Equal(new byte[] { 0x11, 0x01, 0, 1, 0x22, 0x3F, 0 }, classDescriptor.payLoad);
            Assert.Equal(2, hid.endpoints.Length);
            Assert.Equal("81 3 8 10, 02 2 64 0", string.Join(", ", Array.ConvertAll(hid.endpoints, e => e.bEndpointAddress.ToString("X2") + " " + e.bmAttributes + " " + e.wMaxPacketSize + " " + e.bInterval)));
            Assert.Empty(hid.endpoints[0].auxiliaryDescriptors);
        }

        [Fact]
        public void RawDeviceSendsSetupTransfersAndMovesDataThroughItsPipes()
        {
            USBH_RawDevice raw = PlugRaw();
            USBH_Descriptors.Endpoint[] endpoints = raw.GetConfigurationDescriptors(0).interfaces[0].endpoints;
            // The result is dropped, so that setups[0] and setups[1] are the two transfers sent
            // below.
            Firmware.RENVABEX_Premium_USBHost_USBH_RawDevice.Setups(raw.ID);

            raw.SendSetupTransfer(0x00, 0x09, 1, 0);
            raw.SendSetupTransfer(0x21, 0x09, 0x0200, 0, new byte[] { 9, 1, 2 }, 1, 2);
            byte[][] setups = Firmware.RENVABEX_Premium_USBHost_USBH_RawDevice.Setups(raw.ID);
            // An 8-byte setup packet holds bmRequestType, bRequest, and then wValue, wIndex and
            // wLength, each little-endian; with no data, wLength is 0.
            Assert.Equal(new byte[] { 0x00, 0x09, 1, 0, 0, 0, 0, 0 }, setups[0]);
            // wValue 0x0200 is stored as 00 02 and wLength is the count, 2. The bytes 1 and 2,
            // taken from offset 1, follow the 8 header bytes.
            Assert.Equal(new byte[] { 0x21, 0x09, 0x00, 0x02, 0, 0, 2, 0, 1, 2 }, setups[1]);

            // endpoints[0] is IN endpoint 0x81 and endpoints[1] is OUT endpoint 0x02.
            USBH_RawDevice.Pipe input = raw.OpenPipe(endpoints[0]);
            USBH_RawDevice.Pipe output = raw.OpenPipe(endpoints[1]);
            Firmware.RENVABEX_Premium_USBHost_USBH_RawDevice_Pipe.Send(raw.ID, 0x81, 1, 2, 3);
            byte[] buffer = new byte[8];
            Assert.Equal(3, input.TransferData(buffer, 0, 8));
            Assert.Equal(new byte[] { 1, 2, 3, 0, 0, 0, 0, 0 }, buffer);
            input.TransferTimeout = 50;
            // With nothing pending, TransferData returns 0 once the 50 ms timeout passes.
            Assert.Equal(0, input.TransferData(buffer, 0, 8));

            Assert.Equal(3, output.TransferData(new byte[] { 4, 5, 6 }, 0, 3));
            Assert.Equal(new byte[] { 4, 5, 6 }, Firmware.RENVABEX_Premium_USBHost_USBH_RawDevice_Pipe.Received(raw.ID, 0x02));
        }

        [Fact]
        public void WebcamStreamsFramesThatDrawScaledIntoABitmapRegion()
        {
            USBH_Device device = Plug(USBH_DeviceType.Webcamera);
            USBH_Webcam webcam = new USBH_Webcam(device);
            // Two frame sizes are offered, 320x240 and 4x1, and GetSupportedFormats keeps that
            // order.
            Firmware.RENVABEX_Premium_USBHost_USBH_Webcam.SetFrameSizes(device.ID, 320, 240, 4, 1);
            USBH_Webcam.ImageFormat[] formats = webcam.GetSupportedFormats();
            Assert.Equal("320x240 4x1", string.Join(" ", Array.ConvertAll(formats, f => f.Width + "x" + f.Height)));

            // CurrentFormat holds the same object that was passed in, and no image is ready before
            // a frame arrives.
            webcam.StartStreaming(formats[1]);
            Assert.Same(formats[1], webcam.CurrentFormat);
            Assert.False(webcam.IsNewImageReady());
            // Two white pixels (Y 235, no chroma), then two red ones (Y 81, Cb 90, Cr 240).
            Firmware.RENVABEX_Premium_USBHost_USBH_Webcam.SendFrame(device.ID, new byte[] { 235, 128, 235, 128, 81, 90, 81, 240 });
            Assert.True(webcam.IsNewImageReady());

            Bitmap bitmap = new Bitmap(10, 3);
            // The 4x1 frame is drawn into the 8x2 region at 1,1, so each source pixel becomes a
            // 2x2 block. DrawImage also clears the ready flag.
            webcam.DrawImage(bitmap, 1, 1, 8, 2);
            Assert.False(webcam.IsNewImageReady());
            ushort[] pixels = new ushort[bitmap.Width * bitmap.Height];
            RENVABEX.Utilities.Bitmaps.GetBuffer(bitmap, pixels);
            // The values are RGB565: 0xFFFF is white and 0xF800 is red. Column 0, column 9 and the
            // whole top row lie outside the region and stay 0.
            ushort[] row = { 0, 0xFFFF, 0xFFFF, 0xFFFF, 0xFFFF, 0xF800, 0xF800, 0xF800, 0xF800, 0 };
            Assert.Equal(new ushort[10], pixels[0..10]);
            Assert.Equal(row, pixels[10..20]);
            Assert.Equal(row, pixels[20..30]);

            // A frame sent after StopStreaming is ignored.
            webcam.StopStreaming();
            Firmware.RENVABEX_Premium_USBHost_USBH_Webcam.SendFrame(device.ID, new byte[8]);
            Assert.False(webcam.IsNewImageReady());
        }

        [Fact]
        public void UnpluggingRaisesEachDeviceDisconnectedAndEndsThePollingThreads()
        {
            USBH_Mouse mouse = new USBH_Mouse(Plug(USBH_DeviceType.Mouse));
            USBH_Keyboard keyboard = new USBH_Keyboard(Plug(USBH_DeviceType.Keyboard));
            USBH_Joystick joystick = new USBH_Joystick(Plug(USBH_DeviceType.Joystick));
            USBH_Printer printer = new USBH_Printer(Plug(USBH_DeviceType.Printer));
            USBH_SerialUSB serial = new USBH_SerialUSB(Plug(USBH_DeviceType.Serial_Prolific), 9600, Parity.None, 8, StopBits.One);
            USBH_RawDevice raw = new USBH_RawDevice(Plug(USBH_DeviceType.HID));
            USBH_Webcam webcam = new USBH_Webcam(Plug(USBH_DeviceType.Webcamera));
            mouse.Disconnected += (s, a) => log.Enqueue("mouse");
            keyboard.Disconnected += (s, a) => log.Enqueue("keyboard");
            joystick.Disconnected += (s, a) => log.Enqueue("joystick");
            printer.Disconnected += (s, a) => log.Enqueue("printer");
            serial.Disconnected += (s, a) => log.Enqueue("serial");
            raw.Disconnected += (s, a) => log.Enqueue("raw");
            webcam.Disconnected += (s, a) => log.Enqueue("webcam");
            // Each wrapper is itself a USBH_Device, so all seven share one array.
            USBH_Device[] devices = { mouse, keyboard, joystick, printer, serial, raw, webcam };
            // Waits until the mouse, keyboard and joystick polling threads are running, so the
            // checks at the end really see them stop.
            Assert.True(SpinWait.SpinUntil(() => !Host.PollingStopped(mouse.ID, 0) && !Host.PollingStopped(keyboard.ID, 0) && !Host.PollingStopped(joystick.ID, 0), 5000));
            log.Clear();

            foreach (USBH_Device device in devices) Host.Unplug(device.ID);

            // Fourteen entries: one controller disconnect and one wrapper event for each device.
            // The wrapper events must come in unplug order, however they interleave with the
            // controller's.
            string[] entries = Logged(14);
            Assert.Equal(new[] { "mouse", "keyboard", "joystick", "printer", "serial", "raw", "webcam" }, Array.FindAll(entries, e => !e.StartsWith("disconnected")));
            Assert.True(Host.PollingStopped(mouse.ID, 2000));
            Assert.True(Host.PollingStopped(keyboard.ID, 2000));
            Assert.True(Host.PollingStopped(joystick.ID, 2000));
        }
    }
}

/*
 * Drives the USB client API and checks what the simulated PC end sees. Pc.Receive(stream) hands
 * back the next packet written on a stream, or null when none is queued, and Pc.Send feeds data
 * the other way. Pc.Configuration, InterfaceMap and StreamMap expose what the running device
 * presented to the PC. Each test first starts a device, either a standard one from StandardDevices
 * or one built by hand and passed to USBClientController.Start. It then acts on that device and
 * compares the raw packets and descriptors on the PC side.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using Microsoft.SPOT.Hardware.UsbClient;
using RENVABEX.Premium.IO;
using RENVABEX.Premium.USBClient;
using Xunit;
using Pc = Firmware.RENVABEX_Premium_USBClient_USBClientController;
using PcMassStorage = Firmware.RENVABEX_Premium_USBClient_USBC_MassStorage;
using static Microsoft.SPOT.Hardware.UsbClient.Configuration;

namespace RENVABEX.Tests
{
    public class UsbClientTests
    {
        [Fact]
        public void KeyboardSendsBootReports()
        {
            USBC_Keyboard keyboard = USBClientController.StandardDevices.StartKeyboard();
            keyboard.KeyDown(USBC_Key.LeftShift);
            keyboard.KeyDown(USBC_Key.A);
            keyboard.KeyDown(USBC_Key.B);
            keyboard.KeyUp(USBC_Key.LeftShift);
            keyboard.KeyTap(USBC_Key.RightGUI);
            keyboard.KeyTap(USBC_Key.C);

            // Each KeyDown and KeyUp, and each half of a KeyTap, queues one 8-byte boot report,
            // eight in all, read back in order. Byte 0 holds the modifier bits (LeftShift 0x02,
            // RightGUI 0x80). Each new key code takes the highest free byte, so A (0x04) sits at
            // byte 7, B (0x05) at byte 6 and C (0x06) at byte 5.
            Assert.Equal(new byte[] { 0x02, 0, 0, 0, 0, 0, 0, 0 }, Pc.Receive(0));
            Assert.Equal(new byte[] { 0x02, 0, 0, 0, 0, 0, 0, 0x04 }, Pc.Receive(0));
            Assert.Equal(new byte[] { 0x02, 0, 0, 0, 0, 0, 0x05, 0x04 }, Pc.Receive(0));
            // Releasing LeftShift clears only byte 0; A and B stay held for the rest of the
            // sequence.
            Assert.Equal(new byte[] { 0, 0, 0, 0, 0, 0, 0x05, 0x04 }, Pc.Receive(0));
            // A KeyTap yields a press report and then a release report.
            Assert.Equal(new byte[] { 0x80, 0, 0, 0, 0, 0, 0x05, 0x04 }, Pc.Receive(0));
            Assert.Equal(new byte[] { 0, 0, 0, 0, 0, 0, 0x05, 0x04 }, Pc.Receive(0));
            Assert.Equal(new byte[] { 0, 0, 0, 0, 0, 0x06, 0x05, 0x04 }, Pc.Receive(0));
            Assert.Equal(new byte[] { 0, 0, 0, 0, 0, 0, 0x05, 0x04 }, Pc.Receive(0));
            // Null shows that no report beyond the eight was queued.
            Assert.Null(Pc.Receive(0));
        }

        [Fact]
        public void JoystickSendsItsReportOnEachChange()
        {
            USBC_Joystick stick = USBClientController.StandardDevices.StartJoystick();
            // Expected 13-byte report, patched as each call changes it. Bytes 0-3 are the 32
            // button bits and byte 4 is the hat (0x08 before any direction is set). X, Y, Z and Z
            // rotation follow as little-endian 16-bit values at bytes 5, 7, 9 and 11.
            byte[] report = { 0, 0, 0, 0, 0x08, 0, 0, 0, 0, 0, 0, 0, 0 };

            // The PC reads the hat's eight directions from its items: 45 degrees a step, up to 315.
            byte[] hid = Pc.Configuration.descriptors.OfType<GenericDescriptor>().Single().payload;
            // Scans to the Usage (Hat switch) item, bytes 0x09 0x39, where the hat's own items
            // begin.
            int item = 0;
            while (hid[item] != 0x09 || hid[item + 1] != 0x39) item++;
            int[] hat = new int[256];
            // Walks short items up to the first Input item (prefix 0x81), keying each value by its
            // prefix with the size bits masked off. It reads one data byte for size 1 and two
            // little-endian bytes otherwise; a later item with the same tag overwrites an earlier
            // one.
            for (; hid[item] != 0x81; item += 1 + (hid[item] & 3))
                hat[hid[item] & 0xFC] = (hid[item] & 3) == 1 ? hid[item + 1] : hid[item + 1] | hid[item + 2] << 8;
            // Tag 0x44 is Physical Maximum and 0x24 is Logical Maximum, so for example 315 over 7
            // gives 45; tag 0x64 is the Unit item.
            Assert.Equal(45, hat[0x44] / hat[0x24]);
            Assert.Equal(0x14, hat[0x64]);

            // -1 is stored as 0xFFFF, so both X bytes become 0xFF.
            stick.SetXAxis(-1);
            report[5] = 0xFF; report[6] = 0xFF;
            Assert.Equal(report, Pc.Receive(0));
            // -32768 is 0x8000, so only the high byte at index 8 changes.
            stick.SetYAxis(-32768);
            report[8] = 0x80;
            Assert.Equal(report, Pc.Receive(0));
            stick.SetZAxis(32767);
            report[9] = 0xFF; report[10] = 0x7F;
            Assert.Equal(report, Pc.Receive(0));
            // 258 is 0x0102, which gives the low byte 0x02 followed by 0x01.
            stick.SetZRotation(258);
            report[11] = 0x02; report[12] = 0x01;
            Assert.Equal(report, Pc.Receive(0));
            // DownLeft is sent as hat value 5.
            stick.SetHatSwitch(USBC_Joystick.HatSwitchDirection.Direction_DownLeft);
            report[4] = 0x05;
            Assert.Equal(report, Pc.Receive(0));
            // The three button calls queue three reports. The first (button 0 only) is dropped.
            // The second has bit 0 set in byte 0 and bit 31 set as 0x80 in byte 3, and the third
            // keeps only button 31.
            stick.ButtonDown(0);
            stick.ButtonDown(31);
            stick.ButtonUp(0);
            Pc.Receive(0);
            report[0] = 0x01; report[3] = 0x80;
            Assert.Equal(report, Pc.Receive(0));
            report[0] = 0;
            Assert.Equal(report, Pc.Receive(0));

            // Axes accept -32768..32767 and buttons 0..31. Out-of-range calls throw without
            // queuing a report, which the closing null check confirms.
            Assert.Throws<ArgumentException>(() => stick.SetXAxis(32768));
            Assert.Throws<ArgumentException>(() => stick.SetYAxis(-32769));
            Assert.Throws<ArgumentException>(() => stick.SetZAxis(40000));
            Assert.Throws<ArgumentException>(() => stick.SetZRotation(-40000));
            Assert.Throws<ArgumentException>(() => stick.ButtonDown(32));
            Assert.Throws<ArgumentException>(() => stick.ButtonUp(-1));
            Assert.Null(Pc.Receive(0));
        }

        [Fact]
        public void PcSeesTheMouseInterfaceWithItsReportDescriptor()
        {
            USBClientController.StandardDevices.StartMouse();
            Descriptor[] descriptors = Pc.Configuration.descriptors;

            // Descriptors come in this order: device at 0, configuration at 1, the HID report
            // descriptor at 2, then the string descriptors.
            DeviceDescriptor device = (DeviceDescriptor)descriptors[0];
            Assert.Equal(0xF000, device.idProduct);
            Assert.Equal(64, device.bMaxPacketSize0);
            UsbInterface mouse = Assert.Single(((ConfigurationDescriptor)descriptors[1]).interfaces);
            // Class 3, subclass 1 and protocol 2 are the HID boot-interface mouse codes.
            Assert.Equal(new byte[] { 3, 1, 2 }, new[] { mouse.bInterfaceClass, mouse.bInterfaceSubClass, mouse.bInterfaceProtocol });
            GenericDescriptor report = (GenericDescriptor)descriptors[2];
            // wValue 0x2200 names descriptor type 0x22 (HID report) with index 0, and wIndex ties
            // it to the mouse's interface number.
            Assert.Equal(0x2200, report.wValue);
            Assert.Equal(mouse.bInterfaceNumber, report.wIndex);
            // The payload opens with Usage Page (Generic Desktop) and Usage (Mouse).
            Assert.Equal(new byte[] { 0x05, 0x01, 0x09, 0x02 }, report.payload.Take(4));
            // The interface's HID class descriptor carries the report descriptor's length. Byte 5
            // of its payload is the low byte, so this check holds only while the report descriptor
            // is under 256 bytes.
            Assert.Equal(report.payload.Length, mouse.classDescriptors[0].payload[5]);
            // Index 11 holds the product, 12 the serial and 13 the interface name. Unlike the
            // hand-built device below, whose manufacturer takes index 10, no index-10 string
            // appears here.
            Assert.Equal(new[] { "11 Mouse", "12 0", "13 Mouse" },
                descriptors.Skip(3).Cast<StringDescriptor>().Select(s => s.bIndex + " " + s.sString));
            Assert.Equal("Mouse", descriptors.Skip(3).Cast<StringDescriptor>().Single(s => s.bIndex == mouse.iInterface).sString);
        }

        [Fact]
        public void CdcWritesToThePcAndReadsWhatItSent()
        {
            USBC_CDC cdc = USBClientController.StandardDevices.StartCDC();
            byte[] packets = Enumerable.Range(0, 128).Select(i => (byte)i).ToArray();
            // Write returns the count it sent, and all 128 bytes arrive as one packet on stream 0.
            Assert.Equal(128, cdc.Write(packets, 0, 128));
            Assert.Equal(packets, Pc.Receive(0));
            // An empty packet, which is distinct from null, follows the 128-byte write. The 3-byte
            // write below gets none, so the null after it shows the stream is drained.
            Assert.Empty(Pc.Receive(0));
            Assert.Equal(3, cdc.Write(packets, 5, 3));
            Assert.Equal(new byte[] { 5, 6, 7 }, Pc.Receive(0));
            Assert.Null(Pc.Receive(0));

            Pc.Send(0, Encoding.ASCII.GetBytes("hello"));
            cdc.ReadTimeout = 100;
            byte[] buffer = new byte[10];
            // Five bytes are pending, so a read of 2 returns at once. The next read asks for 8,
            // gets only the 3 left and returns after waiting out ReadTimeout; the 90 ms bound
            // allows for timer slack.
            Assert.Equal(2, cdc.Read(buffer, 0, 2));
            Stopwatch waited = Stopwatch.StartNew();
            Assert.Equal(3, cdc.Read(buffer, 2, 8));
            Assert.True(waited.ElapsedMilliseconds >= 90);
            Assert.Equal("hello", Encoding.ASCII.GetString(buffer, 0, 5));
        }

        [Fact]
        public void DebugInterfaceTakesInterfaceAndStreamZeroBeforeCdc()
        {
#pragma warning disable CS0618
            USBC_CDC cdc = USBClientController.StandardDevices.StartCDC_WithDebugging();
#pragma warning restore CS0618

            Assert.Equal(new uint[] { 0x03, 0x01 }, Pc.InterfaceMap.Take(2));
            Assert.Equal(0x21, Pc.StreamMap[0]);
            UsbInterface[] interfaces = ((ConfigurationDescriptor)Pc.Configuration.descriptors[1]).interfaces;
            // The vendor-specific (0xFF) debug interface comes first and the CDC communications
            // interface (0x02) second.
            Assert.Equal(new byte[] { 0xFF, 0x02 }, interfaces.Select(i => i.bInterfaceClass));
            // CDC data now lands on PC stream 1, because stream 0 belongs to the debug interface.
            cdc.Write(new byte[] { 1 }, 0, 1);
            Assert.Equal(new byte[] { 1 }, Pc.Receive(1));
        }

        [Fact]
        public void PcSeesTheAttachedAndEnabledLogicalUnits()
        {
            USBC_MassStorage ms = USBClientController.StandardDevices.StartMassStorage();
            Assert.Equal(0x0102u, Pc.InterfaceMap[0]);

            PersistentStorage sd = new PersistentStorage("SD");
            // An attached LUN starts disabled, and the PC's view follows each EnableLun and
            // DisableLun call.
            ms.AttachLun(0, sd, "RENVABEX", "SD card");
            PcMassStorage.Lun lun = PcMassStorage.SeenLun(0);
            Assert.Equal(new[] { "SD", "RENVABEX", "SD card" }, new[] { lun.Storage, lun.Vendor, lun.Product });
            Assert.False(lun.Enabled);
            ms.EnableLun(0);
            Assert.True(PcMassStorage.SeenLun(0).Enabled);
            ms.DisableLun(0);
            Assert.False(PcMassStorage.SeenLun(0).Enabled);
            sd.Dispose();

            USBC_Device device = new USBC_Device(1, 2, 0x0100, 100, null, "Disk", null);
            // LUN numbers above MaxSupportedLun are refused at construction.
            Assert.Throws<ArgumentException>(() => new USBC_MassStorage(device, "Disk", (byte)(ms.MaxSupportedLun + 1)));
        }

        [Fact]
        public void DeviceBuiltByHandRunsItsStream()
        {
            USBC_Device device = new USBC_Device(0x1234, 0x5678, 0x0200, 100, "Maker", "Widget", "SN-1");
            // Endpoint numbers come from the device, counting up from 1 as the next test shows;
            // the same numbers go to both the interface and the stream.
            byte writeEP = device.ReserveNewEndpoint();
            byte readEP = device.ReserveNewEndpoint();
            UsbInterface data = new UsbInterface(0, new[] { new Endpoint(writeEP, 0x82), new Endpoint(readEP, 0x02) });
            // AddInterface returns the new interface's number, 0 for the first.
            Assert.Equal(0, device.AddInterface(data, "Data"));
            // A generic descriptor added by hand lands at index 2, after the device and
            // configuration descriptors.
            device.AddDescriptor(new GenericDescriptor(0xC0, 0x0300, new byte[] { 1, 2 }));
            USBC_Stream stream = device.CreateUSBStream(writeEP, readEP);
            USBClientController.Start(device);

            Descriptor[] descriptors = Pc.Configuration.descriptors;
            Assert.Equal(0x1234, ((DeviceDescriptor)descriptors[0]).idVendor);
            Assert.Equal(new byte[] { 1, 2 }, ((GenericDescriptor)descriptors[2]).payload);
            // Manufacturer, product and serial take 10, 11 and 12, and the interface name follows
            // at 13.
            Assert.Equal(new[] { "10 Maker", "11 Widget", "12 SN-1", "13 Data" },
                descriptors.Skip(3).Cast<StringDescriptor>().Select(s => s.bIndex + " " + s.sString));
            Assert.Equal(0x21, Pc.StreamMap[0]);

            Assert.Equal(4, stream.Write(new byte[] { 1, 2, 3, 4 }, 0, 4));
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, Pc.Receive(0));
            Pc.Send(0, new byte[] { 9, 8 });
            byte[] buffer = new byte[2];
            Assert.Equal(2, stream.Read(buffer, 0, 2));
            Assert.Equal(new byte[] { 9, 8 }, buffer);

            // Flush blocks until the PC has taken the pending byte. The helper thread reads it
            // after 50 ms, so when Flush returns the queue is already empty and seen holds the
            // byte once the thread is joined.
            stream.Write(new byte[] { 5 }, 0, 1);
            byte[] seen = null;
            Thread pc = new Thread(() => { Thread.Sleep(50); seen = Pc.Receive(0); });
            pc.Start();
            stream.Flush();
            Assert.Null(Pc.Receive(0));
            pc.Join();
            Assert.Equal(new byte[] { 5 }, seen);
        }

        [Fact]
        public void DeviceRunsOutOfEndpointsAndStreams()
        {
            USBC_Device device = new USBC_Device(1, 2, 0x0100, 100, null, null, null);
            // Endpoints 1 to 15 can be reserved, 15 in all. The sixteenth call throws a plain
            // Exception, the exact type Assert.Throws demands.
            for (int i = 1; i < 16; i++) Assert.Equal(i, device.ReserveNewEndpoint());
            Assert.Throws<Exception>(() => device.ReserveNewEndpoint());
            // Sixteen streams fit, even when they reuse the same endpoint pair; the seventeenth
            // throws.
            for (int i = 0; i < 16; i++) device.CreateUSBStream(1, 2);
            Assert.Throws<Exception>(() => device.CreateUSBStream(1, 2));
        }

        [Fact]
        public void StopEndsTheRunningState()
        {
            USBC_Keyboard keyboard = USBClientController.StandardDevices.StartKeyboard();
            Assert.Equal(USBClientController.State.Running, USBClientController.GetState());

            // Stop alone leaves the state Stopped; only the PC detaching moves it to Detached and
            // drops the configuration.
            USBClientController.Stop();
            Assert.Equal(USBClientController.State.Stopped, USBClientController.GetState());
            Pc.Detach();
            Assert.Equal(USBClientController.State.Detached, USBClientController.GetState());
            Assert.Null(Pc.Configuration);
            // A key press after Stop queues nothing for the PC.
            keyboard.KeyDown(USBC_Key.A);
            Assert.Null(Pc.Receive(0));
        }
    }
}

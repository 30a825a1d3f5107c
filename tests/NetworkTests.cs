/*
 * Drives the network interface classes against a simulated firmware layer: Ethernet cable events,
 * moving the stack between interfaces, and the RS9110 Wi-Fi module's open, scan, join, ad hoc
 * hosting, firmware update and polling thread. The tests change the hardware state through static
 * members of the Firmware classes, aliased here as Stack and Module. They observe the interface
 * classes through their properties, their events and the error codes of
 * NetworkInterfaceExtensionException. Because that state is static, each Wi-Fi test rebuilds the
 * module through NewWiFi and disposes its interface in a using block, so a later test can reserve
 * the interface again.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using Microsoft.SPOT.Hardware;
using RENVABEX.Premium.Net;
using Xunit;
using Stack = Firmware.RENVABEX_Premium_Net_NetworkInterfaceExtension;
using Module = Firmware.RENVABEX_Premium_Net_RS9110Helper;

namespace RENVABEX.Tests
{
    public class NetworkTests
    {
        /// <summary>
        /// Runs the call, requires it to throw NetworkInterfaceExtensionException, and returns only
        /// its error code, so each test compares codes in a single Assert.Equal.
        /// </summary>
        private static NetworkInterfaceExtensionException.ErrorCode Fails(System.Action call)
        {
            return Assert.Throws<NetworkInterfaceExtensionException>(call).errorCode;
        }

        /// <summary>
        /// Every call builds an interface on the same SPI1 pins, so a second call while one
        /// instance is undisposed fails with ReservedInterface, as the ENC28J60 test checks.
        /// </summary>
        private static EthernetENC28J60 NewEnc28J60()
        {
            return new EthernetENC28J60(SPI.SPI_module.SPI1, (Cpu.Pin)10, (Cpu.Pin)11, (Cpu.Pin)12);
        }

        /// <summary>A module with the driver's firmware and three networks in range.</summary>
        private static WiFiRS9110 NewWiFi()
        {
            // Close signals the polling thread but does not wait for it: an Open while it still runs
            // would find no poller (and recover through a firmware update, 5 s later).
            if (Module.Poller != null) Module.Poller.Join(2000);
            // Resets module state that other tests change: the firmware test lowers the version,
            // and the scan list is cleared before it is refilled so entries never build up across
            // tests.
            Module.FirmwareVersion = "4.4.5";
            Module.MacAddress = new byte[] { 0x02, 0x11, 0x22, 0x33, 0x44, 0x55 };
            Module.AccessPoints.Clear();
            // Only this entry carries a key; the tests join it with "secret" and fail with other
            // keys. Scan returns the entries in this order, which the SSID assertion relies on,
            // and Home appears twice, on channels 1 and 6, so filtering by SSID alone returns two
            // networks.
            Module.AccessPoints.Add(new Module.AccessPoint { Channel = 1, Security = SecurityMode.WPA2, Rssi = 40, Ssid = "Home", Type = NetworkType.AccessPoint, Mac = new byte[] { 2, 0, 0, 0, 0, 1 }, Key = "secret" });
            Module.AccessPoints.Add(new Module.AccessPoint { Channel = 6, Security = SecurityMode.WPA, Rssi = 70, Ssid = "Cafe", Type = NetworkType.AdHoc, Mac = new byte[] { 2, 0, 0, 0, 0, 2 } });
            Module.AccessPoints.Add(new Module.AccessPoint { Channel = 6, Security = SecurityMode.Open, Rssi = 55, Ssid = "Home", Type = NetworkType.AccessPoint, Mac = new byte[] { 2, 0, 0, 0, 0, 3 } });
            return new WiFiRS9110(SPI.SPI_module.SPI2, (Cpu.Pin)20, (Cpu.Pin)21, (Cpu.Pin)22);
        }

        /// <summary>
        /// Events go into a BlockingCollection rather than a list because the tests wait for them
        /// with TryTake and a 5 s timeout; attaching the handler before Open means no event is
        /// missed.
        /// </summary>
        private static BlockingCollection<bool> Connectivity(WiFiRS9110 wifi)
        {
            BlockingCollection<bool> changes = new BlockingCollection<bool>();
            wifi.WirelessConnectivityChanged += (sender, e) => changes.Add(e.IsConnected);
            return changes;
        }

        [Fact]
        public void EthernetBuiltInReportsItsCable()
        {
            using (EthernetBuiltIn ethernet = new EthernetBuiltIn())
            {
                // While this instance is alive a second EthernetBuiltIn cannot be created; the
                // construction after the using block succeeds, so Dispose releases the
                // reservation.
                Assert.Equal(NetworkInterfaceExtensionException.ErrorCode.ReservedInterface, Fails(() => new EthernetBuiltIn()));
                // Reading cable state before Open throws NotOpen rather than returning false.
                Assert.Equal(NetworkInterfaceExtensionException.ErrorCode.NotOpen, Fails(() => _ = ethernet.IsCableConnected));
                List<bool> changes = new List<bool>();
                ethernet.CableConnectivityChanged += (sender, e) => changes.Add(e.IsConnected);
                ethernet.Open();

                // Cable on the firmware class plugs and unplugs the cable; the list is checked
                // with no wait, so the event must be raised before Cable returns, once per change,
                // true then false.
                Firmware.RENVABEX_Premium_Net_EthernetBuiltIn.Cable(true);
                Assert.True(ethernet.IsCableConnected);
                Firmware.RENVABEX_Premium_Net_EthernetBuiltIn.Cable(false);
                Assert.False(ethernet.IsCableConnected);
                Assert.Equal(new[] { true, false }, changes);

                // Close runs before the using block disposes, so Dispose must accept an interface
                // that is already closed.
                ethernet.Close();
                Assert.False(ethernet.IsOpen);
            }
            new EthernetBuiltIn().Dispose();
        }

        [Fact]
        public void EthernetEnc28J60ReportsItsCable()
        {
            // Same sequence as the built-in test, against the ENC28J60's own firmware class, so
            // the two interfaces keep separate cable state and reservations.
            using (EthernetENC28J60 ethernet = NewEnc28J60())
            {
                Assert.Equal(NetworkInterfaceExtensionException.ErrorCode.ReservedInterface, Fails(() => NewEnc28J60()));
                Assert.Equal(NetworkInterfaceExtensionException.ErrorCode.NotOpen, Fails(() => _ = ethernet.IsCableConnected));
                List<bool> changes = new List<bool>();
                ethernet.CableConnectivityChanged += (sender, e) => changes.Add(e.IsConnected);
                ethernet.Open();

                Firmware.RENVABEX_Premium_Net_EthernetENC28J60.Cable(true);
                Assert.True(ethernet.IsCableConnected);
                Firmware.RENVABEX_Premium_Net_EthernetENC28J60.Cable(false);
                Assert.False(ethernet.IsCableConnected);
                Assert.Equal(new[] { true, false }, changes);

                ethernet.Close();
                Assert.False(ethernet.IsOpen);
            }
            NewEnc28J60().Dispose();
        }

        [Fact]
        public void TheStackMovesToTheAssignedInterface()
        {
            using (EthernetBuiltIn builtIn = new EthernetBuiltIn())
            using (EthernetENC28J60 enc28J60 = NewEnc28J60())
            {
                // Assigning the stack requires an opened interface; this NotOpen failure comes
                // before either Open call.
                Assert.Equal(NetworkInterfaceExtensionException.ErrorCode.NotOpen, Fails(() => NetworkInterfaceExtension.AssignNetworkingStackTo(builtIn)));
                builtIn.Open();
                enc28J60.Open();
                int addressChanges = 0;
                enc28J60.NetworkAddressChanged += (sender, e) => addressChanges++;

                // The stack's default interface index follows the assignment: 0 for the built-in
                // Ethernet, 1 for the ENC28J60, and -1 once null is assigned. Assigning a second
                // interface deactivates the first, so only one is activated at a time.
                NetworkInterfaceExtension.AssignNetworkingStackTo(builtIn);
                Assert.True(builtIn.IsActivated);
                Assert.Equal(0, Stack.DefaultInterface);
                NetworkInterfaceExtension.AssignNetworkingStackTo(enc28J60);
                Assert.False(builtIn.IsActivated);
                Assert.True(enc28J60.IsActivated);
                Assert.Equal(1, Stack.DefaultInterface);
                Assert.Same(enc28J60, NetworkInterfaceExtension.AssignedNetworkInterface);

                // Address changes are routed by interface index: the change on index 0 is not
                // raised on the ENC28J60 and the one on index 1 is, which leaves the count at 1.
                Stack.ChangeAddress(0);
                Stack.ChangeAddress(1);
                Assert.Equal(1, addressChanges);

                // Null detaches the stack from the assigned interface instead of throwing.
                NetworkInterfaceExtension.AssignNetworkingStackTo(null);
                Assert.False(enc28J60.IsActivated);
                Assert.Equal(-1, Stack.DefaultInterface);
            }
        }

        [Fact]
        public void WiFiOpensTheModuleAndReadsItsMacAddress()
        {
            using (WiFiRS9110 wifi = NewWiFi())
            {
                // Each of these operations checks for Open before it uses its arguments, so even a
                // valid network and key fail with NotOpen.
                WiFiNetworkInfo home = new WiFiNetworkInfo(1, SecurityMode.WPA2, "Home", NetworkType.AccessPoint);
                Assert.Equal(NetworkInterfaceExtensionException.ErrorCode.NotOpen, Fails(() => wifi.Scan()));
                Assert.Equal(NetworkInterfaceExtensionException.ErrorCode.NotOpen, Fails(() => wifi.Join(home, "secret")));
                Assert.Equal(NetworkInterfaceExtensionException.ErrorCode.NotOpen, Fails(() => wifi.StartAdHocHost("Board", SecurityMode.Open, "", 11)));
                Assert.Equal(NetworkInterfaceExtensionException.ErrorCode.NotOpen, Fails(() => wifi.Disconnect()));
                // Construction reserves the interface, so the second NewWiFi fails even though the
                // first instance is not yet open.
                Assert.Equal(NetworkInterfaceExtensionException.ErrorCode.ReservedInterface, Fails(() => NewWiFi()));

                wifi.Open();
                Assert.True(wifi.IsOpen);
                // Open reads the module's MAC address into the stack's entry for index 2, after
                // the Ethernet indexes 0 and 1.
                Assert.Equal(Module.MacAddress, Stack.MacAddress(2));
                Assert.False(wifi.IsLinkConnected);
            }
        }

        [Fact]
        public void WiFiScansByChannelAndSsid()
        {
            using (WiFiRS9110 wifi = NewWiFi())
            {
                wifi.Open();
                // Scan with no filter returns all three module entries; a channel, an SSID or both
                // narrow the list.
                Assert.Equal(3, wifi.Scan().Length);
                Assert.Equal(new uint[] { 6, 6 }, System.Array.ConvertAll(wifi.Scan(6), n => n.ChannelNumber));
                Assert.Equal(new uint[] { 1, 6 }, System.Array.ConvertAll(wifi.Scan("Home"), n => n.ChannelNumber));
                Assert.Equal(new[] { "Home", "Cafe", "Home" }, System.Array.ConvertAll(wifi.Scan(), n => n.SSID));
                // When no entry matches both filters the result is null, not an empty array, so a
                // caller must check for null before indexing it.
                Assert.Null(wifi.Scan(1, "Cafe"));

                // The returned info carries every field of the module entry: security, RSSI, SSID,
                // network type and MAC address.
                WiFiNetworkInfo cafe = Assert.Single(wifi.Scan(6, "Cafe"));
                Assert.Equal(SecurityMode.WPA, cafe.SecMode);
                Assert.Equal(70, cafe.RSSI);
                Assert.Equal("Cafe", cafe.SSID);
                Assert.Equal(NetworkType.AdHoc, cafe.networkType);
                Assert.Equal(new byte[] { 2, 0, 0, 0, 0, 2 }, cafe.PhysicalAddress);
            }
        }

        [Fact]
        public void WiFiJoinsAndDisconnects()
        {
            using (WiFiRS9110 wifi = NewWiFi())
            {
                BlockingCollection<bool> changes = Connectivity(wifi);
                wifi.Open();

                // The network to join can come from Scan or be built by hand with the same
                // channel, security, SSID and type; both succeed with the entry's key.
                wifi.Join(wifi.Scan(1, "Home")[0], "secret");
                Assert.True(wifi.IsLinkConnected);
                // IsLinkConnected is already true when Join returns, but the event is awaited with
                // a timeout because it may arrive later.
                Assert.True(changes.TryTake(out bool connected, 5000));
                Assert.True(connected);

                wifi.Disconnect();
                Assert.False(wifi.IsLinkConnected);
                Assert.True(changes.TryTake(out connected, 5000));
                Assert.False(connected);

                wifi.Join(new WiFiNetworkInfo(1, SecurityMode.WPA2, "Home", NetworkType.AccessPoint), "secret");
                Assert.True(wifi.IsLinkConnected);
                Assert.True(changes.TryTake(out connected, 5000));
                Assert.True(connected);

                wifi.Disconnect();
                // The channel 6 Home entry is open, so a null key is accepted.
                wifi.Join(wifi.Scan(6, "Home")[0], null);
                Assert.True(wifi.IsLinkConnected);
            }
        }

        [Fact]
        public void WiFiJoinFailsWithTheReason()
        {
            using (WiFiRS9110 wifi = NewWiFi())
            {
                wifi.Open();
                WiFiNetworkInfo home = wifi.Scan(1, "Home")[0];

                // An empty or wrong key on the WPA2 network gives AuthenticationFailed; an SSID
                // that no entry has gives WrongSSID; the Cafe entry, ad hoc with WPA security,
                // gives NotSupported.
                Assert.Equal(NetworkInterfaceExtensionException.ErrorCode.AuthenticationFailed, Fails(() => wifi.Join(home, "")));
                Assert.Equal(NetworkInterfaceExtensionException.ErrorCode.AuthenticationFailed, Fails(() => wifi.Join(home, "guess")));
                Assert.Equal(NetworkInterfaceExtensionException.ErrorCode.WrongSSID, Fails(() => wifi.Join(new WiFiNetworkInfo(0, SecurityMode.Open, "Nowhere", NetworkType.AccessPoint), "")));
                Assert.Equal(NetworkInterfaceExtensionException.ErrorCode.NotSupported, Fails(() => wifi.Join(wifi.Scan("Cafe")[0], "secret")));
                // None of the failed joins leaves the link up.
                Assert.False(wifi.IsLinkConnected);
            }
        }

        [Fact]
        public void WiFiHostsAnAdHocNetwork()
        {
            using (WiFiRS9110 wifi = NewWiFi())
            {
                wifi.Open();
                // Hosting with WPA security is refused with NotSupported, while WEP with a
                // ten-character key and Open with a null key are accepted.
                Assert.Equal(NetworkInterfaceExtensionException.ErrorCode.NotSupported, Fails(() => wifi.StartAdHocHost("Board", SecurityMode.WPA, "secret", 11)));

                wifi.StartAdHocHost("Board", SecurityMode.WEP, "5566778899", 11);
                Assert.True(wifi.IsLinkConnected);
                // While hosting, Scan fails with AlreadyJoined, and the host must Disconnect
                // before it hosts again.
                Assert.Equal(NetworkInterfaceExtensionException.ErrorCode.AlreadyJoined, Fails(() => wifi.Scan()));

                wifi.Disconnect();
                wifi.StartAdHocHost("Board", SecurityMode.Open, null, 11);
                Assert.True(wifi.IsLinkConnected);
            }
        }

        [Fact]
        public void WiFiUpdatesTheModuleFirmware()
        {
            using (WiFiRS9110 wifi = NewWiFi())
            {
                // The older version is set after construction but before Open; UpdateFirmware
                // brings the module up to the version that NewWiFi sets.
                Module.FirmwareVersion = "4.4.0";
                wifi.Open();
                wifi.UpdateFirmware();
                Assert.Equal("4.4.5", Module.FirmwareVersion);
            }
        }

        [Fact]
        public void WiFiCloseAndDisposeEndThePollingThread()
        {
            // Close must stop the polling thread within two seconds even while an ad hoc network
            // is up; disposing the first instance then frees the reservation for the second.
            WiFiRS9110 first = NewWiFi();
            first.Open();
            first.StartAdHocHost("Board", SecurityMode.Open, "", 11);
            Assert.True(first.IsLinkConnected);
            first.Close();
            Assert.True(Module.Poller.Join(2000));
            first.Dispose();

            // Open on the second instance starts a new poller, and Dispose without Close also ends
            // it. No connectivity event reaches its handler: it never connects, and the first
            // instance's link does not carry over.
            WiFiRS9110 second = NewWiFi();
            BlockingCollection<bool> changes = Connectivity(second);
            second.Open();
            Assert.True(Module.Poller.IsAlive);
            Assert.False(second.IsLinkConnected);
            second.Dispose();
            Assert.True(Module.Poller.Join(2000));
            Assert.Empty(changes);
        }
    }
}

/*
 * Collects everything Start needs for one USB device: IDs and power, interface and extra
 * descriptors, string descriptors, and the native stream and interface maps. Class constructors
 * reserve endpoints from a 16-bit mask seeded by the native layer, add interfaces and take
 * streams. Interface, string, endpoint and stream indices are all handed out in increasing order
 * and are never released.
 */
using System;
using System.Collections;
using UsbClient = Microsoft.SPOT.Hardware.UsbClient;

namespace RENVABEX.Premium.USBClient
{
    public class USBC_Device
    {
        const int MAX_ENDPOINT_COUNT = 16;
        const int MAX_STREAM_COUNT = 16;
        const int MAX_INTERFACE_COUNT = 10;

        /// <summary>
        /// In each mask, bit i set means endpoint i or stream i is taken.
        /// </summary>
        UInt16 endpoints;
        UInt16 streams;

        internal UInt16 vendorID;
        internal UInt16 productID;
        internal UInt16 maxPower_mA;
        internal UInt16 deviceVersion;
        internal byte currentInterfaceIndex;

        /// <summary>
        /// streamMap holds one byte per stream index, packing its write and read endpoint numbers.
        /// interfaceMap holds one 32-bit entry per interface number, containing a type and data
        /// bytes.
        /// </summary>
        internal byte[] streamMap = new byte[MAX_STREAM_COUNT];
        internal UInt32[] interfaceMap = new UInt32[MAX_INTERFACE_COUNT];

        internal ArrayList desc = new ArrayList();
        internal ArrayList interfaceDesc = new ArrayList();
        internal ArrayList strings = new ArrayList();

        /// <summary>
        /// Next free string index. The constructor always advances it three times, so interface
        /// strings start at 13.
        /// </summary>
        internal byte currentStringIndex = USBClientController.FIRST_STRING_INDEX;

        public USBC_Device(UInt16 vendorID, UInt16 productID, UInt16 deviceVersion, UInt16 maxPower_mA, string manufacturerString, string productString, string serialNumberString)
        {
            int i;

            this.vendorID = vendorID;
            this.productID = productID;
            this.deviceVersion = deviceVersion;
            this.maxPower_mA = maxPower_mA;

            if (manufacturerString != null)
            {
                strings.Add(new UsbClient.Configuration.StringDescriptor(this.currentStringIndex, manufacturerString));
            }
            this.currentStringIndex++;
            if (productString != null)
            {
                strings.Add(new UsbClient.Configuration.StringDescriptor(this.currentStringIndex, productString));
            }
            this.currentStringIndex++;

            // A null or empty serial becomes "0", so a serial number descriptor always exists.
            if (serialNumberString == null || serialNumberString == String.Empty)
            {
                strings.Add(new UsbClient.Configuration.StringDescriptor(this.currentStringIndex, "0"));
            }
            else
            {
                strings.Add(new UsbClient.Configuration.StringDescriptor(this.currentStringIndex, serialNumberString));
            }
            this.currentStringIndex++;

            this.endpoints = USBClientController.GetEndpointMap();

            for (i = 0; i < streamMap.Length; i++)
            {
                streamMap[i] = 0x00;
            }

            for (i = 0; i < interfaceMap.Length; i++)
            {
                interfaceMap[i] = 0x00;
            }
        }

        public USBC_Stream CreateUSBStream(byte writeEndpoint, byte readEndpoint)
        {
            int i;

            for (i = 0; i < streamMap.Length; i++)
            {
                if ((this.streams & (1 << i)) == 0)
                {
                    this.streams |= (ushort)(1 << i);

                    USBC_Stream stream = new USBC_Stream(i);

                    // The write endpoint goes in the low nibble and the read endpoint in the high
                    // nibble. Write endpoint 2 with read endpoint 1 gives 0x12. Endpoint numbers
                    // above 15 would not fit in a nibble.
                    streamMap[i] = (byte)(writeEndpoint | (readEndpoint << 4));

                    return stream;
                }
            }
            throw new Exception("No available streams.");
        }

        public byte ReserveNewEndpoint()
        {
            // Takes the lowest free bit. With a mask of 0x0001 it returns 1 and leaves 0x0003, and
            // it throws once all 16 bits are taken.
            for (byte i = 0; i < MAX_ENDPOINT_COUNT; i++)
            {
                if ((endpoints & (1 << i)) == 0)
                {
                    this.endpoints |= (ushort)(1 << i);
                    return i;
                }
            }
            throw new Exception("No available endpoints");
        }

        internal void ReserveNewEndpoint(byte idx)
        {
            if ((endpoints & (1 << idx)) == 0)
            {
                this.endpoints |= (ushort)(1 << idx);
            }
            else
            {
                throw new Exception("No available endpoints");
            }
        }

        public void AddDescriptor(global::Microsoft.SPOT.Hardware.UsbClient.Configuration.Descriptor desc)
        {
            this.desc.Add(desc);
        }

        public byte AddInterface(global::Microsoft.SPOT.Hardware.UsbClient.Configuration.UsbInterface usbInterface, string interfaceString)
        {
            // Interface numbers count up from 0 in call order. Callers use the returned number to
            // index interfaceMap, which has 10 entries.
            usbInterface.bInterfaceNumber = this.currentInterfaceIndex++;
            this.interfaceDesc.Add(usbInterface);

            if (interfaceString != null && interfaceString.Length > 0)
            {
                // A null or empty name leaves iInterface unset and uses no string index.
                usbInterface.iInterface = currentStringIndex;
                this.strings.Add(new UsbClient.Configuration.StringDescriptor(this.currentStringIndex++, interfaceString));
            }

            return usbInterface.bInterfaceNumber;
        }

        internal void SetInterfaceMap(byte interfaceIndex, USBClientController.InterfaceMapType type, byte data1, byte data2, byte data3)
        {
            // The type goes in the low byte and data1-data3 go above it, so a CDC entry with zero
            // data is 0x00000001.
            interfaceMap[interfaceIndex] = (UInt32)(((byte)type) | (data1 << 8) | (data2 << 16) | (data3 << 24));
        }
    }
}

// Stand-in for the board framework's Microsoft.SPOT.Hardware.UsbClient: the USB client controller,
// which keeps the configuration it is given and the status the firmware stand-in sets, and the
// descriptor classes of a configuration.
namespace Microsoft.SPOT.Hardware.UsbClient
{
    /// <summary>
    /// Imitates the USB client controller. GetControllers hands back the same array holding one
    /// instance on every call. An assigned Configuration is only stored and read back, with no
    /// checks and nothing sent to hardware. Status can be set only from inside this assembly. The
    /// nested descriptor classes only hold the values their constructors are given.
    /// </summary>
    public class UsbController
    {
        private static readonly UsbController[] controllers = { new UsbController() };

        private UsbController()
        {
        }

        public static UsbController[] GetControllers()
        {
            return controllers;
        }

        public Configuration Configuration { get; set; }

        /// <summary>The port's state byte, as the firmware sets it.</summary>
        public int Status { get; internal set; }
    }

    public class Configuration
    {
        public Descriptor[] descriptors;

        public abstract class Descriptor
        {
        }

        public class DeviceDescriptor : Descriptor
        {
            public ushort idVendor;
            public ushort idProduct;
            public ushort bcdDevice;
            public ushort bcdUSB;
            public byte bMaxPacketSize0;
            public byte iManufacturer;
            public byte iProduct;
            public byte iSerialNumber;

            public DeviceDescriptor(ushort Vendor, ushort Product, ushort DeviceVersion)
            {
                idVendor = Vendor;
                idProduct = Product;
                bcdDevice = DeviceVersion;
            }
        }

        public class ConfigurationDescriptor : Descriptor
        {
            public ushort bMaxPower;
            public UsbInterface[] interfaces;

            public ConfigurationDescriptor(ushort MaxPower_mA, UsbInterface[] Interfaces)
            {
                bMaxPower = MaxPower_mA;
                interfaces = Interfaces;
            }
        }

        public class StringDescriptor : Descriptor
        {
            public byte bIndex;
            public string sString;

            public StringDescriptor(byte Index, string String)
            {
                bIndex = Index;
                sString = String;
            }
        }

        public class GenericDescriptor : Descriptor
        {
            public byte bmRequestType;
            public ushort wValue;
            public ushort wIndex;
            public byte[] payload;

            public GenericDescriptor(byte RequestType, ushort Value, byte[] Payload)
            {
                bmRequestType = RequestType;
                wValue = Value;
                payload = Payload;
            }
        }

        public class UsbInterface
        {
            public byte bInterfaceNumber;
            public byte bInterfaceClass;
            public byte bInterfaceSubClass;
            public byte bInterfaceProtocol;
            public byte iInterface;
            public Endpoint[] endpoints;
            public ClassDescriptor[] classDescriptors;

            public UsbInterface(byte InterfaceNumber, Endpoint[] Endpoints)
            {
                bInterfaceNumber = InterfaceNumber;
                endpoints = Endpoints;
            }
        }

        public class Endpoint
        {
            public const byte ADDRESS_DIRECTION_IN = 0x80;
            public const byte ADDRESS_DIRECTION_OUT = 0x00;

            public byte bEndpointAddress;
            public byte bmAttributes;
            public ushort wMaxPacketSize;
            public byte bInterval;

            public Endpoint(byte EndpointAddress, byte Attributes)
            {
                bEndpointAddress = EndpointAddress;
                bmAttributes = Attributes;
            }
        }

        public class ClassDescriptor
        {
            public byte bDescriptorType;
            public byte[] payload;

            public ClassDescriptor(byte DescriptorType, byte[] Payload)
            {
                bDescriptorType = DescriptorType;
                payload = Payload;
            }
        }
    }
}

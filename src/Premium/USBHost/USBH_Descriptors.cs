using System;
using RENVABEX.Premium.System;


namespace RENVABEX.Premium.USBHost   {
    public static class USBH_Descriptors {
        /// <summary>Generic USB Descriptor.</summary>
        public class USBH_Descriptor {
        }

        /// <summary>USB Device Decriptor.</summary>
        public class Device : USBH_Descriptor {
            /// <summary>
            ///  It provides information about the USB device.
            ///  It identifies the device as belonging to one or more device/interface classes. 
            ///  It identifies the vendor and product. 
            ///  It defines basic properties common to all configurations of the device (max packet size on endpoint 0, number of configurations).
            /// </summary>
            public byte bLength;
            /// <summary>Descriptor Type (Device).</summary>
            public byte bDescriptorType;
            /// <summary>
            /// USB Specification Version Number, in BCD with the decimal point assumed to be between bits 7 and 8: 
            /// bit 0 to 7 represents the minor release number and 
            /// bit 8 to 15 represents the major release number. Example: bcdUSB of 0110h means USB release 1.1.
            /// </summary>
            public ushort bcdUSB;
            /// <summary>Device class.</summary>
            public byte bDeviceClass;
            /// <summary>Device SubClass.</summary>
            public byte bDeviceSubClass;
            /// <summary>Device Protocol.</summary>
            public byte bDeviceProtocol;
            /// <summary>Maximum Packet Size for endpoint 0.</summary>
            public byte bMaxPacketSize0;
            /// <summary>Vendor ID.</summary>
            public ushort idVendor;
            /// <summary>Product ID.</summary>
            public ushort idProduct;
            /// <summary>Device release number.</summary>
            public ushort bcdDevice;
            /// <summary>Index of String descriptor describing manufacturer.</summary>
            public byte iManufacturer;
            /// <summary>Index of String descriptor describing product.</summary>
            public byte iProduct;
            /// <summary>Index of String descriptor describing the device's serial number.</summary>
            public byte iSerialNumber;
            /// <summary>Number of possible configurations.</summary>
            public byte bNumConfigurations;
        }

        /// <summary>USB Configuration Descriptor.</summary>
        public class Configuration : USBH_Descriptor {
            /// <summary>
            ///  It provides information about a specific device configuration. 
            ///  When a configuration is selected via a SetConfiguration() request, all interfaces and endpoints that it describes become available for use. 
            ///  Different configurations of a device can be selected to make available different interfaces and/or alternate settings of the interfaces.
            /// </summary>
            public byte bLength;
            /// <summary>Descriptor Type (Configuration).</summary>
            public byte bDescriptorType;
            /// <summary>
            ///  Total Length of Data for this configuration. 
            ///  This includes the combined length of all descriptors (configuration, interface, endpoint, and class or vendor specific) returned for this configuration.
            /// </summary>
            public ushort wTotalLength;
            /// <summary>Number of Interfaces supported by this configuration.</summary>
            public byte bNumInterfaces;
            /// <summary>Value to use to select this configuration with a SetConfiguration() request with an argument equal to this field value. </summary>
            public byte bConfigurationValue;
            /// <summary>Index of String descriptor describing this configuration.</summary>
            public byte iConfiguration;
            /// <summary>
            ///  Configuration Characteristics 
            ///  D7: Reserved (set to one) 
            ///  D6: Self-powered 
            ///  D5: Remote Wakeup 
            ///  D4..0: Reserved (reset to zero)
            ///  - D7 is reserved and must be set to one for historical reasons.
            ///  - A device configuration that uses power from the bus and a local source reports a non-zero value in bMaxPower to indicate the amount of bus power required and sets D6.
            ///  The actual power source at runtime may be determined using the USBGetDeviceStatus() request. 
            ///  - If a device configuration supports remote wakeup, D5 is set to one.  
            /// </summary>
            public byte bmAttributes;
            /// <summary>
            ///  Maximum Power consumption of USB device from this bus with this configuration.
            ///  Expressed in 2mA units (i.e., 50 = 100mA).
            /// </summary>
            public byte bMaxPower;
            /// <summary>
            ///  This descriptor is followed by class or vendor specific information.
            /// </summary>
            public USBH_Descriptors.Auxiliary[] auxiliaryDescriptors;
            /// <summary>
            ///  A USB configuration can support multiple interfaces. An interface is one part of the function that is implemented by the device.
            ///  a speaker device (one function), might have one interface for playback and one to use the built-in microphone. 
            /// </summary>
            public USBH_Descriptors.Interface[] interfaces;
        }

        /// <summary>USB Interface Descriptor.</summary>
        public class Interface : USBH_Descriptor {
            /// <summary>
            ///  It provides information about an interface: one part of a device configuration that implements an aspect of the function. 
            ///  For example, a speaker device may have one interface for playback and one to use the built-in microphone. 
            ///  The alternate setting field is used to specify different parameters that may be set using ISSP.
            /// </summary>
            public byte bLength;
            /// <summary>Descriptor type (Interface).</summary>
            public byte bDescriptorType;
            /// <summary>
            ///  Number of this interface (0-based).
            ///  Used in the control messages to select this interface.
            /// </summary>
            public byte bInterfaceNumber;
            /// <summary>Alternate setting for this Interface.</summary>
            public byte bAlternateSetting;
            /// <summary>
            ///  Number of endpoints used by this interface excluding endpoint zero.
            ///  Value of zero indicates that this interface only uses endpoint zero.
            /// </summary>
            public byte bNumberEndpoints;
            /// <summary>Class code (assigned by the USB-IF).</summary>
            public byte bInterfaceClass;
            /// <summary>Subclass code (assigned by the USB-IF).</summary>
            public byte bInterfaceSubclass;
            /// <summary>Protocol code (assigned by the USB-IF).</summary>
            public byte bInterfaceProtocol;
            /// <summary>Index of String descriptor describing this interface.</summary>
            public byte iInterface;
            /// <summary>
            ///  This descriptor is followed by class or vendor specific information.
            /// </summary>
            public USBH_Descriptors.Auxiliary[] auxiliaryDescriptors;
            /// <summary>List of end points int interface. Required in all but endpoint 0.</summary>
            public USBH_Descriptors.Endpoint[] endpoints;
        }

        /// <summary>End Point Descriptor.</summary>
        public class Endpoint : USBH_Descriptor {
            /// <summary>
            ///  Each endpoint used for an interface has its own descriptor.
            ///  This descriptor contains the information required by the host to determine the bandwidth requirements of each endpoint. 
            ///  An endpoint is defined by the device and is always assumed to be a unidirectional pipe, 
            ///  so each endpoint descriptor can specify either an IN or OUT pipe, but not both. 
            ///  This descriptor will not exist for endpoint zero as its characteristics are already known by virtue of being an endpoint zero. 
            /// </summary>
            public byte bLength;
            /// <summary>Descriptor Type (Endpoint).</summary>
            public byte bDescriptorType;
            /// <summary>
            ///  The address of the endpoint on the USB device described by this descriptor.
            ///  The address is encoded as follows: 
            ///  Bit 3...0: The endpoint number 
            ///  Bit 6...4: Reserved, reset to zero 
            ///  Bit 7 : Direction, ignored for control endpoints   
            ///     0 = OUT endpoint   
            ///     1 = IN endpoint 
            /// </summary>
            public byte bEndpointAddress;
            /// <summary>
            ///  This field describes the endpoint's attributes when it is configured using the bConfigurationValue.
            ///  Bit 1..0: Transfer Type 
            ///    00 = Control
            ///    01 = Isochronous
            ///    10 = Bulk
            ///    11 = Interrupt
            ///  Bit 7..2: Reserved (set to 0) 
            /// </summary>
            public byte bmAttributes;
            /// <summary>
            ///  Maximum packet size this endpoint is capable of sending or receiving when this configuration is selected.
            /// </summary>
            public ushort wMaxPacketSize;
            /// <summary>
            ///  Interval for polling endpoint for data transfers. 
            ///  Expressed in milliseconds but interpretation is different for high speed devices.
            /// </summary>
            public byte bInterval;
            /// <summary>
            ///  This descriptor is followed by class or vendor specific information.
            /// </summary>
            public USBH_Descriptors.Auxiliary[] auxiliaryDescriptors;
        }
        
        /// <summary>Extended End Point Descriptor.</summary>
        public class ExtendedEndpoint : Endpoint {
            /// <summary>
            /// This field is used only for synchronous endpoints and is ignored for all other endpoints. 
            /// For synchronous endpoints, it lists the encoding the feedback endpoints that are used in this interface 
            /// and must be a synchronization type endpoint.
            /// </summary>
            public byte bRefresh;
            /// <summary>
            ///  This field is used only for synchronous endpoints and is ignored for all other endpoints. 
            ///  For synchronous endpoints, it lists the encoding the feedback endpoints that are used in this interface 
            ///  and must be a synchronization type endpoint.
            /// </summary>
            public byte bSynchAddress;
        }

        /// <summary>Auxiliary descriptor.</summary>
        public class Auxiliary : USBH_Descriptor {
            /// <summary>Length of descriptor.</summary>
            public byte bLength;
            /// <summary>Descriptor Type (Configuration).</summary>
            public byte bDescriptorType;
            /// <summary>PayLoad.</summary>
            public byte[] payLoad;
        }
    }
}

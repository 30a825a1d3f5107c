/*
 * Turns native network events from the event sink into managed events that carry an interface
 * index. The static constructor registers one listener object as both processor and listener for
 * the Network category. That listener decodes the event type from the low byte of data1 and the
 * flags from bits 16 to 23, then passes the result to OnNetworkChangeCallback. The callback maps
 * the single interface bit to an index and raises either the availability event or the address
 * event, with a null sender. Subscribers live in static delegate fields, and a lock on the type
 * guards every add and remove.
 */
using System;
using Microsoft.SPOT;
namespace RENVABEX.Premium.Net {
    /// <summary>
    /// Carries the new availability state and the decoded interface index, which is -1 for any
    /// interface above 5.
    /// </summary>
    internal class ExtendedNetworkAvailabilityEventArgs : Microsoft.SPOT.EventArgs {
        private bool _isAvailable;
        private int _intefaceIndex;
        internal ExtendedNetworkAvailabilityEventArgs(bool isAvailable, int interfaceIndex) {
            _isAvailable = isAvailable;
            _intefaceIndex = interfaceIndex;
        }
        public bool IsAvailable {
            get {
                return _isAvailable;
            }
        }
        public int InterfaceIndex {
            get {
                return _intefaceIndex;
            }
        }
    }
    /// <summary>
    /// Carries only the index of the interface whose address changed, using the same -1 convention.
    /// </summary>
    internal class ExtendedNetworkAddressChangedEventArgs : Microsoft.SPOT.EventArgs {
        private int _intefaceIndex;
        internal ExtendedNetworkAddressChangedEventArgs(int interfaceIndex) {
            _intefaceIndex = interfaceIndex;
        }
        public int InterfaceIndex {
            get {
                return _intefaceIndex;
            }
        }
    }
    internal static class NetworkChangeExtension {
        internal class NetworkChangeExtensionListener : IEventListener, IEventProcessor {
            public void InitializeForEventSource() {
                return;
            }
            public BaseEvent ProcessEvent(uint data1, uint data2, DateTime time) {
                NetworkEvent e = new NetworkEvent();
                // For example, data1 = 0x00030001 gives type 1 (AvailabilityChanged) here and
                // flags 3 (NetworkAvailable plus InterfaceIndex0) on the next line.
                e.EventType = (NetworkEventType)(data1 & 255);
                e.Flags = (byte)((data1 >> 16) & 255);
                e.Time = time;
                return e;
            }
            public bool OnEvent(BaseEvent ev) {
                if (ev is NetworkEvent) {
                    OnNetworkChangeCallback((NetworkEvent)ev);
                }
                // Returns true for every event, and any event that is not a NetworkEvent is simply
                // ignored.
                return true;
            }
        }
        internal class NetworkEvent : BaseEvent {
            public NetworkEventType EventType;
            public byte Flags;
            public DateTime Time;
        }
        /// <summary>
        /// Bit 0 reports availability, each higher bit names one interface, and the top bit stands
        /// for any index above 5.
        /// </summary>
        [Flags]
        internal enum NetworkEventFlags : byte {
            NetworkAvailable = 1,
            InterfaceIndex0 = 2,
            InterfaceIndex1 = 4,
            InterfaceIndex2 = 8,
            InterfaceIndex3 = 16,
            InterfaceIndex4 = 32,
            InterfaceIndex5 = 64,
            InterfaceIndex_Over5 = 128
        }
        /// <summary>
        /// The callback compares these values for equality and never tests them as bits.
        /// </summary>
        [Flags]
        internal enum NetworkEventType : byte {
            Invalid = 0,
            AvailabilityChanged = 1,
            AddressChanged = 2
        }
        /// <summary>
        /// Registration happens on first use of the class, for example when the first handler is
        /// added, so events raised before that are not dispatched here.
        /// </summary>
        static NetworkChangeExtension() {
            NetworkChangeExtensionListener listener = new NetworkChangeExtensionListener();
            EventSink.AddEventProcessor(EventCategory.Network, listener);
            EventSink.AddEventListener(EventCategory.Network, listener);
        }
        private static ExtendedNetworkAddressChangedEventHandler _NetworkAddressChanged;
        private static ExtendedNetworkAvailabilityChangedEventHandler _NetworkAvailabilityChanged;
        internal static event ExtendedNetworkAddressChangedEventHandler NetworkAddressChanged {
            add {
                // Adds and removes take the same lock on the type, so concurrent subscriptions do
                // not lose handlers.
                lock (typeof(NetworkChangeExtension)) {
                    _NetworkAddressChanged += value;
                }
            }
            remove {
                lock (typeof(NetworkChangeExtension)) {
                    _NetworkAddressChanged -= value;
                }
            }
        }
        internal static event ExtendedNetworkAvailabilityChangedEventHandler NetworkAvailabilityChanged {
            add {
                lock (typeof(NetworkChangeExtension)) {
                    _NetworkAvailabilityChanged += value;
                }
            }
            remove {
                lock (typeof(NetworkChangeExtension)) {
                    _NetworkAvailabilityChanged -= value;
                }
            }
        }
        internal static void OnNetworkChangeCallback(NetworkEvent networkEvent) {
            int index;
            // Masking off the availability bit must leave exactly one interface bit. For example,
            // flags 0x05 become 0x04, which gives index 1. Zero bits or several bits fall to the
            // default case and throw.
            switch (networkEvent.Flags & (byte)~NetworkEventFlags.NetworkAvailable) {
                case (byte)NetworkEventFlags.InterfaceIndex0:
                    index = 0;
                    break;
                case (byte)NetworkEventFlags.InterfaceIndex1:
                    index = 1;
                    break;
                case (byte)NetworkEventFlags.InterfaceIndex2:
                    index = 2;
                    break;
                case (byte)NetworkEventFlags.InterfaceIndex3:
                    index = 3;
                    break;
                case (byte)NetworkEventFlags.InterfaceIndex4:
                    index = 4;
                    break;
                case (byte)NetworkEventFlags.InterfaceIndex5:
                    index = 5;
                    break;
                case (byte)NetworkEventFlags.InterfaceIndex_Over5:
                    // Index -1 is reported for interfaces beyond 5.
                    index = -1;
                    break;
                default:
                    throw new Exception("NetworkEventFlags: This should never happen!");
            }
            // An Invalid or unrecognised type matches no case, so nothing is raised, although the
            // index decoding above may already have thrown.
            switch (networkEvent.EventType) {
                case NetworkEventType.AvailabilityChanged:
                    if (_NetworkAvailabilityChanged != null) {
                        // Availability comes from bit 0 of the original flags, which the index
                        // switch masked away.
                        bool isAvailable = (networkEvent.Flags & (byte)NetworkEventFlags.NetworkAvailable) != 0 ? true : false;
                        // The sender is null because the events are static.
                        _NetworkAvailabilityChanged(null, new ExtendedNetworkAvailabilityEventArgs(isAvailable, index));
                    }
                    break;
                case NetworkEventType.AddressChanged:
                    if (_NetworkAddressChanged != null) {
                        _NetworkAddressChanged(null, new ExtendedNetworkAddressChangedEventArgs(index));
                    }
                    break;
            }
        }
    }
}

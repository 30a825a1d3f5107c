/*
 * Ties a managed object to one numbered native network interface slot and wraps the native calls
 * that open, close, activate, deactivate and set the default interface. The slot number serves
 * both as the native index and as the position in GetAllNetworkInterfaces. The NetworkInterface
 * snapshot is taken from that position at construction and refreshed on Open and on address-change
 * notifications for the same slot. Callers open first, then AssignNetworkingStackTo makes the
 * interface default and activates it. A static field remembers which interface currently holds the
 * stack, so assigning another deactivates the previous one.
 */
using Microsoft.SPOT;
using System;
using System.Runtime.CompilerServices;
using Microsoft.SPOT.Net.NetworkInformation;
namespace RENVABEX.Premium.Net {
    /// <summary>
    /// Advanced management of network interface
    /// </summary>
    public class NetworkInterfaceExtension {
        /// <summary>
        /// Each value doubles as the native index and the array position; for example RS9110_WiFi
        /// maps to 2, the third element of GetAllNetworkInterfaces. None (-1) is rejected by the
        /// constructor.
        /// </summary>
        internal enum InterfaceIndexReservation {
            BuiltIn_Ethernet = 0,
            ENC28j60_Ethernet = 1,
            RS9110_WiFi = 2,
            PPP_SerialModem = 3,
            None = -1

        }
        /// <summary>
        /// Replaced in the constructor, which throws on None and is the only writer, so after
        /// construction it is never None.
        /// </summary>
        private InterfaceIndexReservation _interfaceIndex = InterfaceIndexReservation.None;
        /// <summary>
        /// Changed only through the internal IsOpen setter; the base Open and Close leave it alone,
        /// and subclasses set it after calling them.
        /// </summary>
        private bool _isOpen;
        internal InterfaceIndexReservation InterfaceIndex {
            get {
                return _interfaceIndex;
            }
        }
        public delegate void NetworkAddressChangedEventHandler(object sender, Microsoft.SPOT.EventArgs e);

        private NetworkInterface _networkInterface;
        public NetworkInterface NetworkInterface {
            get {
                return _networkInterface;
            }
        }

        /// <summary>
        /// Notifies the application that there has been a change to one or more network interface configurations.
        /// </summary>
        public event NetworkAddressChangedEventHandler NetworkAddressChanged;
        internal NetworkInterfaceExtension(InterfaceIndexReservation index) {
            _isOpen = false;
            if (index == InterfaceIndexReservation.None) {
                throw new NetworkInterfaceExtensionException(NetworkInterfaceExtensionException.ErrorCode.UnknownNetworkInterface, "Unknown Interface Index!");
            }
            _interfaceIndex = index;
            NetworkInterface[] netIfs = NetworkInterface.GetAllNetworkInterfaces();
            // Direct indexing: if the platform reports fewer interfaces than the slot number, this
            // throws IndexOutOfRangeException.
            _networkInterface = netIfs[((int)_interfaceIndex)];

            // Static event subscription, removed again by the finalizer.
            NetworkChangeExtension.NetworkAddressChanged += NetworkChangeExtension_NetworkAddressChanged;
        }

        ~NetworkInterfaceExtension() {
            NetworkChangeExtension.NetworkAddressChanged -= NetworkChangeExtension_NetworkAddressChanged;
        }

        void NetworkChangeExtension_NetworkAddressChanged(object sender, ExtendedNetworkAddressChangedEventArgs e) {
            if (NetworkAddressChanged != null) {
                // The snapshot is refreshed before the event is raised so handlers reading
                // NetworkInterface see the new addresses. With no subscriber, neither the refresh
                // nor the event happens.
                if (e.InterfaceIndex == (int)InterfaceIndex) {
                    RefreshtNetworkInterface();
                    NetworkAddressChanged(null, new Microsoft.SPOT.EventArgs());
                }
            }
        }

        /// <summary>
        /// refreshes the Network information
        /// </summary>
        protected void RefreshtNetworkInterface() {

            // Re-fetches the whole array and keeps the same slot's entry, replacing the previous
            // snapshot.
            NetworkInterface[] netIfs = NetworkInterface.GetAllNetworkInterfaces();
            _networkInterface = netIfs[((int)_interfaceIndex)];
        }


        /// <summary>
        /// Determines the state of the network interface.
        /// </summary>
        public bool IsActivated {
            get {
                if (_interfaceIndex != InterfaceIndexReservation.None) {
                    // Asks native code on every read; no state is cached here.
                    return IsActivated_Helper((int)_interfaceIndex);
                }
                else {
                    throw new NetworkInterfaceExtensionException(NetworkInterfaceExtensionException.ErrorCode.UnknownNetworkInterface);
                }

            }
        }

        internal void Activate() {
            if (_interfaceIndex != InterfaceIndexReservation.None) {
                // Fails with NotOpen before any native call, and returns without work if native
                // code already reports the slot active.
                if (!_isOpen) {
                    throw new NetworkInterfaceExtensionException(NetworkInterfaceExtensionException.ErrorCode.NotOpen);
                }
                if (IsActivated_Helper((int)_interfaceIndex)) {
                    //it is already activated, do not activate, just return
                    return;
                }
                else {
                    if (GetActivatedInterfaces_helper() != 0) {
                        //others interface are activated, 
                        Activate_Helper((int)_interfaceIndex);
                    }
                    else {
                        //all is dead, let it fly
                        Activate_Helper((int)_interfaceIndex);
                    }
                }


            }
            else {
                throw new NetworkInterfaceExtensionException(NetworkInterfaceExtensionException.ErrorCode.UnknownNetworkInterface);
            }
        }

        internal static void SetDefaultInterface(NetworkInterfaceExtension networkInterface) {

            // Null clears the native default by passing the None index, -1.
            if (networkInterface == null) {
                SetDefaultInterface_Helper((int)NetworkInterfaceExtension.InterfaceIndexReservation.None);
                return;
            }


            // Only an open interface may become the default; otherwise NotOpen is thrown.
            if (networkInterface.IsOpen) {
                SetDefaultInterface_Helper((int)networkInterface.InterfaceIndex);
            }
            else {
                throw new NetworkInterfaceExtensionException(NetworkInterfaceExtensionException.ErrorCode.NotOpen);
            }

        }

        /// <summary>
        /// Opens the Network interface for later use.
        /// </summary>
        public virtual void Open() {
            // Opens the driver first so the refreshed snapshot reflects the opened interface.
            OpenDriver();
            RefreshtNetworkInterface();
        }
        /// <summary>
        /// Closes the Network interface.
        /// </summary>
        public virtual void Close() {
            // CloseDriver deactivates an active slot before the native close.
            CloseDriver();
        }
        /// <summary>
        /// Checks to see if the Network interface is open
        /// </summary>
        public bool IsOpen {
            get {
                return _isOpen;
            }
            // Internal setter; subclasses set it to true after base Open succeeds and to false
            // after Close.
            internal set {
                _isOpen = value;
            }
        }


        /// <summary>
        /// Called by Driver class when opening the current interface.
        /// </summary>
        private void OpenDriver() {
            if (_interfaceIndex != InterfaceIndexReservation.None) {
                Open_Helper((int)_interfaceIndex);
            }
        }

        /// <summary>
        /// Called by Driver class when closing the current interface.
        /// </summary>
        private void CloseDriver() {
            if (_interfaceIndex != InterfaceIndexReservation.None) {
                // Guarded because Deactivate throws on an inactive slot.
                if (IsActivated) {
                    Deactivate();
                }
                Close_Helper((int)_interfaceIndex);
            }
        }

        internal void Deactivate() {

            if (_interfaceIndex != InterfaceIndexReservation.None) {
                // Throws AlreadyDeactivated on an inactive slot, so callers check IsActivated
                // first, as Close and AssignNetworkingStackTo do.
                if (IsActivated_Helper((int)_interfaceIndex)) {
                    Deactivate_Helper((int)_interfaceIndex);
                }
                else {
                    throw new NetworkInterfaceExtensionException(NetworkInterfaceExtensionException.ErrorCode.AlreadyDeactivated);
                }
            }
            else {
                throw new NetworkInterfaceExtensionException(NetworkInterfaceExtensionException.ErrorCode.UnknownNetworkInterface);
            }
        }

        internal static void DeactivateAllInterfaces() {
            // Probes native slots 0 through 7, a wider range than the reservation enum's four
            // entries.
            for (int i = 0; i < 8; i++) {
                if (NetworkInterfaceExtension.IsActivated_Helper(i)) {
                    NetworkInterfaceExtension.Deactivate_Helper(i);
                }
            }
        }
        /// <summary>
        /// Steps: reject a closed interface, clear the default, deactivate the previous holder,
        /// store the new one, make it default, activate it. Example: with Ethernet assigned,
        /// assigning WiFi sets default -1, deactivates slot 0, sets default 2 and activates slot 2.
        /// Passing null only detaches the stack.
        /// </summary>
        public static void AssignNetworkingStackTo(NetworkInterfaceExtension networkInterface) {

            if (networkInterface != null && !networkInterface.IsOpen) {
                throw new NetworkInterfaceExtensionException(NetworkInterfaceExtensionException.ErrorCode.NotOpen);
            }
            NetworkInterfaceExtension.SetDefaultInterface(null);
            if (_assignedNetworkInterface != null && _assignedNetworkInterface.IsActivated) {
                _assignedNetworkInterface.Deactivate();
            }
            _assignedNetworkInterface = networkInterface;

            if (_assignedNetworkInterface != null) {
                NetworkInterfaceExtension.SetDefaultInterface(_assignedNetworkInterface);
                _assignedNetworkInterface.Activate();
            }


        }

        /// <summary>
        /// Static, so one holder is shared across all subclasses; it is null until the first
        /// assignment.
        /// </summary>
        private static NetworkInterfaceExtension _assignedNetworkInterface;
        public static NetworkInterfaceExtension AssignedNetworkInterface {
            get {
                return _assignedNetworkInterface;
            }
        }

        internal void UpdateMacAddress(byte[] macAddress) {
            // Sends the slot index with the MAC bytes so native code updates the matching
            // interface.
            UpdateMacAddress_Helper((int)_interfaceIndex, macAddress);
        }

        [MethodImplAttribute(MethodImplOptions.InternalCall)]
        private extern static bool IsActivated_Helper(int index);
        [MethodImplAttribute(MethodImplOptions.InternalCall)]
        private extern static void Activate_Helper(int index);
        [MethodImplAttribute(MethodImplOptions.InternalCall)]
        private extern static void SetDefaultInterface_Helper(int index);
        [MethodImplAttribute(MethodImplOptions.InternalCall)]
        private extern static void Open_Helper(int index);
        [MethodImplAttribute(MethodImplOptions.InternalCall)]
        private extern static void Close_Helper(int index);
        [MethodImplAttribute(MethodImplOptions.InternalCall)]
        private extern static void Deactivate_Helper(int index);
        [MethodImplAttribute(MethodImplOptions.InternalCall)]
        private extern static byte GetActivatedInterfaces_helper();
        [MethodImplAttribute(MethodImplOptions.InternalCall)]
        internal extern static void UpdateMacAddress_Helper(int index, byte[] macAddress);
    }
}
